namespace AlgoDallariaIs25
{
    /// <summary>
    /// Lock status of one information row in the AlgoIs25 device report.
    /// </summary>
    public class AlgoIs25LockStatusRegion
    {
    }
}
