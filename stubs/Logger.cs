// Stand-in for the host framework's logger (DataIO.Logger): writes to the console.
namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string format, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger() => new DAIOLogger();
    }
}
