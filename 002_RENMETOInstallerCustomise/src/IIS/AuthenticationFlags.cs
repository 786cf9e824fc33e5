using System;

namespace RENMETO.Installer.Customise.IIS
{
    /// <summary>
    /// Bits of the metabase AuthFlags property.
    /// </summary>
    [Flags]
    public enum AuthenticationFlags
    {
        Anonymous = 1
    }
}
