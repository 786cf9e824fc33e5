/*
 * Checks how IISManagerHelper chooses an IIS version and a manager class from the InetStp registry
 * key, and what the IIS 8 and IIS 6 managers write or return. Each test sets the key through
 * TestMachine before it creates a manager, because the choice is made from that key. WebDAV edits
 * are checked by reloading the file at TestMachine.ApplicationHostConfig after each call and
 * reading it as plain XML.
 */
using System;
using System.Xml;
using RENMETO.Installer.Customise.IIS;
using RENMETO.Installer.Customise.IIS.Interface;
using Xunit;

namespace Tests.RENMETOInstallerCustomise
{
    public class IISTests
    {
        private const string InetStp = @"SOFTWARE\Microsoft\InetStp";

        /// <summary>
        /// The rows expect IISV8Manager for both 7.5 and 8.5, and IISV6Manager for 6.0 and for no
        /// version at all, while Version still tells V7 apart from V8_5.
        /// </summary>
        [Theory]
        [InlineData(6, 0, IISVersion.V6, typeof(IISV6Manager))]
        [InlineData(7, 5, IISVersion.V7, typeof(IISV8Manager))]
        [InlineData(8, 5, IISVersion.V8_5, typeof(IISV8Manager))]
        [InlineData(null, null, IISVersion.Unknown, typeof(IISV6Manager))]
        public void VersionAndManagerFollowInetStp(int? major, int? minor, IISVersion expected, Type managerType)
        {
            // This runs for every row, so the row with null major and minor gets only this call
            // and no version values.
            TestMachine.SetKey(InetStp, null);
            if (major != null)
            {
                TestMachine.SetKey(InetStp, "MajorVersion", major, "MinorVersion", minor);
            }

            Assert.Equal(expected, IISManagerHelper.Version);
            IIISManager manager = IISManagerHelper.CreateManager();
            Assert.IsType(managerType, manager);
            Assert.Equal(expected, manager.Version);
        }

        [Fact]
        public void WebDAVEditsLandInApplicationHostConfig()
        {
            TestMachine.SetKey(InetStp, "MajorVersion", 8, "MinorVersion", 5);
            TestMachine.NewApplicationHostConfig();
            IISV8Manager manager = (IISV8Manager)IISManagerHelper.CreateManager();

            // The metabase can't be read here, so the friendly site name is empty, and WebDAV is
            // not enabled for the whole server in its place.
            manager.EnableWebDAV("W3SVC/1");
            manager.GainWebDAVAnynomsAccess("W3SVC/1", "NESUploads");
            XmlDocument config = new XmlDocument();
            config.Load(TestMachine.ApplicationHostConfig);
            Assert.Null(config.SelectSingleNode("/configuration/system.webServer/webdav/authoring"));
            // The rule is found only under a location element whose path is /NESUploads, with a
            // leading slash, and with every section element on the way down present.
            XmlElement rule = (XmlElement)config.SelectSingleNode("/configuration/location[@path='/NESUploads']/system.webServer/webdav/authoringRules/add");
            Assert.Equal("*", rule.GetAttribute("users"));
            Assert.Equal("*", rule.GetAttribute("path"));
            Assert.Equal("Read, Write, Source", rule.GetAttribute("access"));

            manager.RemoveWebDAVAnynomsAccess("W3SVC/1", "NESUploads");
            config.Load(TestMachine.ApplicationHostConfig);
            // No location element of any path may remain, so the removal has to take out the whole
            // /NESUploads location and not just its rule.
            Assert.Null(config.SelectSingleNode("/configuration/location"));
        }

        [Fact]
        public void MetabaseFailuresAreTracedAndAnsweredWithTheFallback()
        {
            TestMachine.SetKey(InetStp, "MajorVersion", 6, "MinorVersion", 0);
            IISV6Manager manager = (IISV6Manager)IISManagerHelper.CreateManager();

            // The metabase can't be reached here; its errors carry no inner exception.
            Assert.Equal("Unknown", manager.IISVersion);
            // With the metabase out of reach, each of these calls must return its fallback (false
            // here) or return normally; the test fails if any of them throws.
            Assert.False(manager.IsVirtualDirectoryExist("W3SVC/1", "NESUploads"));
            manager.AddVirtualDirectory("W3SVC/1", "NESUploads", TestMachine.Root, null);
            manager.EnableVirtualDirectoryWrite("W3SVC/1", "NESUploads", null);
            manager.RemoveApplication("W3SVC/1", "NESUploads");
        }
    }
}
