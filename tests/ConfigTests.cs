/*
 * Tests how VersionChecker picks an ini location and how the BNCS XML config readers resolve
 * instances, parameters and control settings. The files are written into a fresh temporary folder.
 * xUnit builds a new instance per test, so the constructor creates the sys/config/devicetypes tree
 * and clears CC_ROOT, CC_SYSTEM, CC_WORKSTATION and windir first. Dispose restores the working
 * directory, clears the variables again and deletes the folder. Each test then sets variables in
 * stages and checks how the result changes.
 */
using System;
using System.IO;
using GarlaTix.BNCS;
using GarlaTix.BNCS.Xml;
using Xunit;

namespace GarlaTix.Tests
{
    /// <summary>
    /// VersionChecker and the BNCS config XML, read from files written under a temporary folder.
    /// </summary>
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// The GUID in the folder name keeps repeated or parallel runs from sharing files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "garlatix-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved because one test changes Environment.CurrentDirectory, which is process-wide.
        /// </summary>
        readonly string oldDir = Environment.CurrentDirectory;

        public ConfigTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "sys", "config", "devicetypes"));
            foreach (var name in new[] { "CC_ROOT", "CC_SYSTEM", "CC_WORKSTATION", "windir" }) Environment.SetEnvironmentVariable(name, null);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDir;
            foreach (var name in new[] { "CC_ROOT", "CC_SYSTEM", "CC_WORKSTATION", "windir" }) Environment.SetEnvironmentVariable(name, null);
            Directory.Delete(root, true);
        }

        void Write(string relative, string text) => File.WriteAllText(Path.Combine(root, relative), text);

        [Fact]
        public void GetLocation_PrefersV4ThenWindirThenLocal()
        {
            Write("DEV_007.INI", "[Device]\n");
            Write("csi.ini", "[Network]\nWorkstation = 12\n");
            Environment.SetEnvironmentVariable("windir", root);
            IniFileLocation v2 = VersionChecker.GetLocation(7, DriverVersion.Unknown);
            // With only windir set, the DEV_007.INI and csi.ini written under it give V2, the
            // folder itself as path, and workstation 12 from csi.ini.
            Assert.Equal((DriverVersion.V2, root, 7u, 12u), (v2.Version, v2.Path, v2.DeviceID, v2.Workstation));

            Environment.SetEnvironmentVariable("CC_ROOT", root);
            Environment.SetEnvironmentVariable("CC_SYSTEM", "sys");
            Environment.SetEnvironmentVariable("CC_WORKSTATION", "33");
            // Once CC_ROOT is set, the same call gives V4, a path built from CC_ROOT and
            // CC_SYSTEM, and workstation 33 from CC_WORKSTATION. An explicit V2 request still
            // gives V2.
            IniFileLocation v4 = VersionChecker.GetLocation(7, DriverVersion.Unknown);
            Assert.Equal((DriverVersion.V4, root + @"\sys\config\system", 33u), (v4.Version, v4.Path, v4.Workstation));
            Assert.Equal(DriverVersion.V2, VersionChecker.GetLocation(7, DriverVersion.V2).Version);

            Environment.SetEnvironmentVariable("CC_ROOT", null);
            Environment.SetEnvironmentVariable("windir", Path.Combine(root, "sys"));
            Environment.CurrentDirectory = root;
            // With CC_ROOT cleared and no DEV_008.INI written anywhere, a V4 request ends as
            // Local, with the current directory as its path.
            IniFileLocation local = VersionChecker.GetLocation("DEV_008.INI", DriverVersion.V4);
            Assert.Equal((DriverVersion.Local, Environment.CurrentDirectory), (local.Version, local.Path));
            // 12 is the value written to csi.ini in root, which is now the current directory.
            Assert.Equal(12u, VersionChecker.GetLocation(8, DriverVersion.Local).Workstation);
        }

        [Fact]
        public void ConfigXml_ResolvesInstancesParametersAndSettings()
        {
            Environment.SetEnvironmentVariable("CC_ROOT", root);
            Environment.SetEnvironmentVariable("CC_SYSTEM", "sys");
            Assert.Equal(root + @"\sys\config", BNCSXmlTools.GetConfigFolder());
            // Before instances.xml exists, building the parameter source must throw.
            Assert.Throws<BncsXmlParseException>(() => new BNCSXmlConfigParameterSource());

            Write("sys/config/instances.xml",
                "<instances><instance id='ENC01' type='encoder.test' ref='device=980,offset=40' alt_id='enc-a'/>" +
                "<instance id='BAD' type='encoder.test' ref='device=980'/>" +
                "<instance id='PAIR' composite='yes'><group id='left' instance='ENC01'/></instance></instances>");
            Write("sys/config/devicetypes/encoder.test.xml",
                "<device_description name='encoder.test'><param name='activeKey' slot='3'/></device_description>");
            var source = new BNCSXmlConfigParameterSource();
            Assert.Single(BNCSXmlTools.GetInstances().Instances, i => i.ID == "PAIR");

            // Ids match without regard to case: enc01 finds ENC01.
            source.GetDeviceAltId("enc01", out string type, out uint device, out uint offset, out string alt);
            Assert.Equal(("encoder.test", 980u, 40u, "enc-a"), (type, device, offset, alt));
            source.GetDeviceParameter("ENC01", "ACTIVEKEY", out device, out uint slot);
            // The slot is the instance offset plus the parameter slot, 40 + 3 = 43. The parameter
            // name also matches without regard to case.
            Assert.Equal((980u, 43u), (device, slot));
            source.GetGroupFromCompositeInstance("PAIR", "left", out string member);
            Assert.Equal("ENC01", member);
            // BAD's ref has no offset, NONE is no instance, none is no parameter, and ENC01 is not
            // composite, so each of these must throw.
            Assert.Throws<BncsXmlParseException>(() => source.GetDeviceId("BAD", out type, out device, out offset));
            Assert.Throws<BncsXmlParseException>(() => source.GetDeviceId("NONE", out type, out device, out offset));
            Assert.Throws<BncsXmlParseException>(() => source.GetDeviceParameter("ENC01", "none", out device, out slot));
            Assert.Throws<BncsXmlParseException>(() => source.GetGroupFromCompositeInstance("ENC01", "left", out member));

            var deviceType = BNCSXmlTools.GetDevicetype("encoder.test");
            deviceType.Name = "encoder.copy";
            BNCSXmlTools.SaveDeviceType(deviceType);
            // Saving under a new name writes a second device type, which reads back with its
            // slot-3 parameter.
            Assert.Single(BNCSXmlTools.GetDevicetype("encoder.copy").Parameters, p => p.Slot == 3);

            Write("ui.xml", "<control_set><container name='main'><control class='toggleButton' name='btn'>" +
                "<setting value='iconName=iconSW_Watch'/></control></container></control_set>");
            var control = BNCSXmlTools.GetBncsUI(Path.Combine(root, "ui.xml")).Container.Controls[0];
            // Settings sit as name=value text in one value attribute. Names match without regard
            // to case, and an unknown name gives null.
            Assert.Equal("iconSW_Watch", control.GetSetting("ICONNAME"));
            Assert.Null(control.GetSetting("icon"));
            control.SetSetting("iconName", "other");
            control.SetSetting("template", "a.css");
            // SetSetting replaces an existing setting and adds a new one, and both read back.
            Assert.Equal(("other", "a.css"), (control.GetSetting("iconName"), control.GetSetting("template")));
            // Entities are decoded once only: &amp;lt; becomes &lt;, not <.
            Assert.Equal("<a href=\"x\">&lt;'", BNCSXmlTools.UnescapeXml("&lt;a href=&quot;x&quot;&gt;&amp;lt;&apos;"));
        }
    }
}
