/*
 * Starts setup by opening the setup window with the command-line arguments.
 */
using System.Windows;

namespace RenteVan.Setup;

sealed partial class App:Application{
protected override void OnStartup(StartupEventArgs e){base.OnStartup(e);new SetupWindow(e.Args).Show();}
}
