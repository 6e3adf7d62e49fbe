using System;
using System.Linq;
using System.Windows.Forms;
using Nordelin.Controls;
using Nordelin.Core.Config;
using Nordelin.Core.Web.NordelinService;
using Nordelin.Dialogs;
using Nordelin.Tests.Cli;
using Xunit;
using static Nordelin.Tests.Gui.GuiSession;

namespace Nordelin.Tests.Gui
{
    public class TrayTests : IDisposable
    {
        private readonly GuiSession _session = new GuiSession();

        public void Dispose()
        {
            _session.Dispose();
        }

        /// <summary>
        /// Nordelin.exe /autostart: only the tray icon, whose menu opens the library and exits.
        /// The service is down here, so the silent update check ends without a word.
        /// </summary>
        [Fact]
        public void TrayMenuOpensTheLibraryAndExits()
        {
            CoreSettings.Instance.SetValue("a", "NordelinServiceURI", "http://127.0.0.1:" + CloudCmdSession.FreePort());
            RunUi(() =>
            {
                SystemTray.Create(true);
                var tray = SystemTray.Instance;
                using (AutoUpdater.Load(tray, tray.Exit, new NordelinAppVersionProvider("nordelin")))
                {
                    // Driven from the tray's own message loop, started as Program starts it.
                    VolumeLibraryDialog library = null;
                    Exception failure = null;
                    var timer = new Timer { Interval = 500 };
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        // A failure here ends the loop and is thrown below, not left to the
                        // message loop's error dialog.
                        try
                        {
                            Assert.Empty(Application.OpenForms.OfType<VolumeLibraryDialog>());
                            Assert.NotNull(Field<NotifyIcon>(tray, "_notifyIcon").Icon);
                            var menu = Field<NotifyIcon>(tray, "_notifyIcon").ContextMenu.MenuItems;
                            Assert.Equal(new[] { "&Open Library", "-", "Exit" }, menu.Cast<MenuItem>().Select(m => m.Text));
                            menu[0].PerformClick();
                            library = Application.OpenForms.OfType<VolumeLibraryDialog>().Single();
                            Assert.True(library.Visible);
                            menu[2].PerformClick();
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                            tray.Exit();
                        }
                    };
                    timer.Start();
                    Application.Run(tray);
                    if (failure != null) throw new Exception("tray menu failed", failure);
                    Assert.True(library.IsDisposed);
                    Assert.False(Field<NotifyIcon>(tray, "_notifyIcon").Visible);
                }
            });
        }
    }
}
