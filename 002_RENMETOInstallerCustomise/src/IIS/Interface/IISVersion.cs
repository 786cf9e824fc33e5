namespace RENMETO.Installer.Customise.IIS.Interface
{
    /// <summary>
    /// Unknown is the implicit value 0, so a default IISVersion reads as Unknown.
    /// </summary>
    public enum IISVersion
    {
        Unknown,
        IISV5,
        IISV6,
        IISV7,
        IISV8,
        IISV10
    }
}
