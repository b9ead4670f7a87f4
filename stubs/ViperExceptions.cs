// Stand-in for the host framework's exception type (ViperExceptions).
using AlgoFoundation;

namespace ViperExceptions
{
    public class ViperException : Exception
    {
        public ViperException(ErrorCodes code, string message) : base(message)
        {
        }
    }
}
