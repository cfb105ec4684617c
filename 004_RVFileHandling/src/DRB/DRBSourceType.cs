namespace RVFileHandling.DRB
{
    /// <summary>
    /// This enum defines the possible data sources recorded in the DRB file format. 
    /// </summary>
    public enum DRBSourceType : short
    {
        Unknown,
        ESO,
        CSV,
        EPW,
        SQL
    }
}
