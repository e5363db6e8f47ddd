/*
 * Starts the main window twice on the same data folder. On first run it shows one tab and a single
 * tab strip with the setup page title. Once FirstRunCompleted is saved, the single tab opens the
 * new tab page.
 */
using Xunit;

namespace FeatherBrowser.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowOpensOneTabWithTheSetupPageOnFirstRunAndTheHomepageAfter()
        {
            using (var data = new TempDir())
            {
                using (var form = Ui.Start(data.Path))
                {
                    Assert.Single(Ui.Views(form));
                    Assert.Single(Ui.Find<TabStrip>(form));
                    Assert.Equal("Setup — Shrike", Ui.Title(form));
                }

                var storage = new BrowserStorage(data.Path);
                storage.Settings.FirstRunCompleted = true;
                storage.SaveSettings();
                using (var form = Ui.Start(data.Path))
                {
                    Assert.Single(Ui.Views(form));
                    Assert.Equal("New Tab", Ui.Title(form));
                }
            }
        }
    }
}
