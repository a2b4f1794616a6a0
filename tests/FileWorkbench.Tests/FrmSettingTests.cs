using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QFile.Tests
{
    public class FrmSettingTests
    {
        private static List<CheckBox> Toggles(Form form)
        {
            return AllControls(form).OfType<CheckBox>().ToList();
        }

        private static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in AllControls(child))
                    yield return nested;
            }
        }

        [Fact]
        public void Button1_OpensSettingsWhoseChangesAreSavedRaisedAndReadBack()
        {
            File.WriteAllText(UiTestHelper.ConfigPath, "{\"SearchBarSelectedDriveRoots\":[\"/\"]}");
            var changes = new List<KeyValuePair<string, object>>();
            bool dependentsFollowedMaster = false;

            using (var form = UiTestHelper.ShowMainWindow())
            {
                var timer = new Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    var settings = Application.OpenForms.OfType<FrmSetting>().FirstOrDefault();
                    if (settings == null)
                        return;

                    timer.Stop();
                    settings.SettingChanged += (o, a) => changes.Add(new KeyValuePair<string, object>(a.Key, a.Value));
                    var toggles = Toggles(settings);
                    toggles[0].Checked = true;
                    dependentsFollowedMaster = toggles[1].Enabled && toggles[2].Enabled;
                    toggles[1].Checked = true;
                    toggles[0].Checked = false;
                    dependentsFollowedMaster &= !toggles[1].Enabled && !toggles[2].Enabled;
                    AllControls(settings).OfType<ComboBox>().Single().SelectedIndex = 2;
                    toggles[4].Checked = true;
                    settings.Close();
                };
                timer.Start();

                UiTestHelper.Raise(form.Controls.OfType<Button>().Single(b => b.Text == "button1"), "OnClick", EventArgs.Empty);
                timer.Dispose();
            }

            Assert.True(dependentsFollowedMaster);
            Assert.Contains(new KeyValuePair<string, object>("Startup", true), changes);
            Assert.Contains(new KeyValuePair<string, object>("UpdateChannel", "手动更新"), changes);
            Assert.Contains(new KeyValuePair<string, object>("AdminUsnJournal", true), changes);
            var saved = JObject.Parse(File.ReadAllText(UiTestHelper.ConfigPath));
            Assert.Equal("/", (string)saved["SearchBarSelectedDriveRoots"][0]);
            Assert.False((bool)saved["Startup"]);
            Assert.True((bool)saved["MinimizeToTray"]);
            Assert.True((bool)saved["EnableTrayIcon"]);
            Assert.True((bool)saved["AutoUpdate"]);
            Assert.Equal("手动更新", (string)saved["UpdateChannel"]);
            Assert.Equal("C:\\", (string)saved["DefaultNewPagePath"]);
            Assert.True((bool)saved["AdminUsnJournal"]);

            using (var settings = new FrmSetting())
            {
                Assert.True(Toggles(settings)[1].Checked);
                Assert.True(Toggles(settings)[4].Checked);
                Assert.Equal("手动更新", AllControls(settings).OfType<ComboBox>().Single().SelectedItem);
            }
        }

        [Fact]
        public void StoredTrayToggles_StayEnabledWhileStartupIsOn()
        {
            File.WriteAllText(UiTestHelper.ConfigPath, "{\"Startup\":true,\"MinimizeToTray\":false,\"EnableTrayIcon\":false}");

            bool dependentsEnabled;
            using (var settings = new FrmSetting())
            {
                var toggles = Toggles(settings);
                dependentsEnabled = toggles[1].Enabled && toggles[2].Enabled;
                // Removes the Run registry value that the stored Startup wrote.
                toggles[0].Checked = false;
            }

            Assert.True(dependentsEnabled);
        }

        [Fact]
        public void UnparsableConfig_LeavesTheDefaults()
        {
            File.WriteAllText(UiTestHelper.ConfigPath, "{ AutoUpdate: ");

            using (var settings = new FrmSetting())
            {
                var toggles = Toggles(settings);
                Assert.False(toggles[1].Checked);
                Assert.True(toggles[2].Checked);
                Assert.True(toggles[3].Checked);
                Assert.Equal("自动升级", AllControls(settings).OfType<ComboBox>().Single().SelectedItem);
                Assert.Equal("C:\\", AllControls(settings).OfType<TextBox>().Single().Text);
            }
        }
    }
}
