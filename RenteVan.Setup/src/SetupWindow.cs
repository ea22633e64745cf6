/*
 * A per-user setup wizard for an app, whose four pages (welcome, preferences, installing, ready)
 * are all drawn from the single step index. The constructor reads the app name from assembly
 * metadata and looks for an earlier install location in the current user's Uninstall registry key.
 * If one is found, the folder is locked and the flow becomes an update. Next moves from step 0 to
 * 1, runs Install on step 1, and closes the window otherwise. Install checks the folder, extracts
 * the embedded installer to a temporary folder and runs it hidden. It then moves to the ready
 * page, or back to preferences with the error shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace RenteVan.Setup;

/// <summary>
/// body and steps are emptied and refilled by every Render call; step stays in 0–3, and busy is
/// true while Install is in progress.
/// </summary>
sealed class SetupWindow:Window{readonly string appName,version;readonly StackPanel body=new(){VerticalAlignment=VerticalAlignment.Center},steps=new();readonly Button next=new(){MinWidth=130,IsDefault=true},back=new(){Content="Back",MinWidth=90,Margin=new(0,0,10,0)};
readonly TextBox location=new(){MinWidth=300,Padding=new(12),Margin=new(0,12,0,12)};readonly CheckBox desktop=new(){Content="Add a desktop shortcut",Margin=new(0,16,0,8)};readonly string[] args;readonly bool existing;int step;bool busy;
/// <summary>
/// Single throws unless the assembly has exactly one AppName metadata entry; ToString(3) keeps
/// three version parts, e.g. 1.4.2.
/// </summary>
public SetupWindow(string[] arguments){appName=Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().Single(a=>a.Key=="AppName").Value!;version=Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
args=arguments;Style=(Style)FindResource(typeof(Window));Background=(Brush)FindResource("BackgroundBrush");Foreground=(Brush)FindResource("TextBrush");FontFamily=new("Segoe UI");
// The window icon is the widest frame decoded from the embedded icon file.
Resources.MergedDictionaries.Add(new(){Source=new("Mark.xaml",UriKind.Relative)});Title=$"{appName} Setup";Width=880;Height=600;MinWidth=760;MinHeight=540;WindowStartupLocation=WindowStartupLocation.CenterScreen;Icon=BitmapDecoder.Create(new Uri("pack://application:,,,/App.ico"),BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad).Frames.OrderByDescending(f=>f.PixelWidth).First();
// GetValue returns null when the key or value is absent, and the cast gives null for a non-string
// value.
var current=Registry.GetValue($@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\RenteVan.{appName}","InstallLocation",null) as string;
// With no registered install, the default becomes %LocalAppData%\Programs\RenteVan LTD\<appName>.
existing=!string.IsNullOrWhiteSpace(current);location.Text=current??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","RenteVan LTD",appName);
// An update must target the registered folder, so the path cannot be edited.
location.IsReadOnly=existing;
var root=new Grid{Margin=new(22)};root.ColumnDefinitions.Add(new(){Width=new(220)});root.ColumnDefinitions.Add(new());
var rail=new Border{Style=(Style)FindResource("Card"),Margin=new(0,0,26,0)};var railGrid=new Grid{};rail.Child=railGrid;
var brand=new StackPanel();brand.Children.Add(new Image{Source=(ImageSource)FindResource($"{appName}Mark"),Width=64,Height=64,HorizontalAlignment=HorizontalAlignment.Left,Margin=new(0,6,0,18)});
brand.Children.Add(new TextBlock{Text=$"{appName.ToLowerInvariant()}.",FontSize=32,FontWeight=FontWeights.Bold});brand.Children.Add(Text($"Version {version}",muted:true));
steps.Margin=new(0,40,0,0);brand.Children.Add(steps);railGrid.Children.Add(brand);var footer=Text("RENTEVAN LTD",muted:true);footer.VerticalAlignment=VerticalAlignment.Bottom;railGrid.Children.Add(footer);
root.Children.Add(rail);
var content=new Grid();Grid.SetColumn(content,1);content.RowDefinitions.Add(new());content.RowDefinitions.Add(new(){Height=GridLength.Auto});
content.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,24,0,0)};
// Back never goes below step 0, and Render only shows it on step 1.
back.Click+=(_,_)=>{step=Math.Max(0,step-1);Render();};
next.Style=(Style)FindResource("PrimaryButton");
// Step 2 never reaches this handler because Render disables Next there; step 3 closes.
next.Click+=async(_,_)=>{if(step==0){step=1;Render();}else if(step==1)await Install();else Close();};
buttons.Children.Add(back);buttons.Children.Add(next);Grid.SetRow(buttons,1);content.Children.Add(buttons);root.Children.Add(content);
// Closing is cancelled while busy so the window stays open during installation.
Content=root;Closing+=(_,e)=>{if(busy)e.Cancel=true;};
Render();
// With --ui-check, the argument after the flag names a folder; each page is rendered, captured as
// setup-0.png to setup-3.png, and the window then closes without installing.
if(args.Contains("--ui-check"))Loaded+=async(_,_)=>{
    var folder=args[Array.IndexOf(args,"--ui-check")+1];Directory.CreateDirectory(folder);
    foreach(var page in new[]{0,1,2,3}){
        // The short delay and UpdateLayout let the new page finish layout before capture.
        step=page;Render();await Task.Delay(120);UpdateLayout();
        var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);
        bitmap.Render(this);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream=File.Create(Path.Combine(folder,$"setup-{page}.png"));encoder.Save(stream);
    }
    Close();
};
}
/// <summary>
/// Builds a wrapping 14pt text block whose colour comes from the muted or normal text brush
/// resource.
/// </summary>
TextBlock Text(string text,bool muted=false){var t=new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,FontSize=14,LineHeight=23};t.Foreground=(Brush)FindResource(muted?"MutedBrush":"TextBrush");t.Margin=new(0,8,0,8);return t;}
void Render(){
    body.Children.Clear();steps.Children.Clear();
    var names=new[]{"Welcome","Your preferences","Installing","Ready"};
    // The current entry uses the accent brush and the rest are muted.
    for(int i=0;i<names.Length;i++){var entry=Text($"{i+1:00}   {names[i]}",i!=step);if(i==step)entry.Foreground=(Brush)FindResource("AccentBrush");steps.Children.Add(entry);}
    // Back appears only on preferences, and Next is disabled while installing.
    back.Visibility=step==1?Visibility.Visible:Visibility.Collapsed;next.IsEnabled=step!=2;
    next.Content=step==0?"Get started":step==1?(existing?"Update / repair":$"Install {appName}"):"Finish";
    // The default arm covers step 3, the ready page.
    var title=step switch{0=>$"Welcome to {appName}",1=>"Make it yours",2=>$"Installing {appName}",_=>"You’re ready to go"};
    body.Children.Add(new TextBlock{Text=title,FontSize=30,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,12)});
    // The description is chosen by whether appName equals "Pulse".
    if(step==0){body.Children.Add(Text(appName=="Pulse"?"Clicks, keyboard actions and macros. A focused workspace for the things you do on repeat.":"Files, archives and storage. Explore, preview and organise your folders in one familiar workspace.",true));
        body.Children.Add(Text("Installed for your Windows account. Find it straight from Windows Search, with your preferences kept through future updates.",false));body.Children.Add(Text("Windows 10 (19041+) or Windows 11 · x64",true));return;}
    if(step==1){
        // The same location box and desktop checkbox are re-added on each render, so their values
        // survive Back and Next.
        body.Children.Add(Text("Install location",false));body.Children.Add(location);
        var browse=new Button{Content="Choose folder",HorizontalAlignment=HorizontalAlignment.Left,IsEnabled=!existing};
        // A cancelled dialog leaves the current text unchanged.
        browse.Click+=(_,_)=>{var dialog=new OpenFolderDialog{Title="Choose installation folder"};if(dialog.ShowDialog(this)==true)location.Text=dialog.FolderName;};
        body.Children.Add(browse);body.Children.Add(Text(existing?"Using your existing installation folder. Close the app before updating; your saved settings are kept.":"Choose an empty folder dedicated to this app. A Windows Search shortcut is always included.",true));
        body.Children.Add(desktop);return;
    }
    if(step==2){
        body.Children.Add(Text("Copying the app and registering its shortcuts. Keep this window open until setup finishes.",true));
        body.Children.Add(new ProgressBar{IsIndeterminate=true,Height=6,Foreground=(Brush)FindResource("AccentBrush"),Margin=new(0,24,0,20)});
        body.Children.Add(Text("Your personal settings and saved work stay in place.",true));return;
    }
    body.Children.Add(Text($"{appName} {version} is installed. Open it now or search for {appName} in the Start menu.",true));
    var open=new Button{Content=$"Open {appName}",HorizontalAlignment=HorizontalAlignment.Left,Margin=new(0,18,0,0)};
    // location.Text holds the full path set by Install; launch errors are shown and the window
    // stays open.
    open.Click+=(_,_)=>{try{Process.Start(new ProcessStartInfo(Path.Combine(location.Text,$"{appName}.exe")){UseShellExecute=true});Close();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Could not open app");}};
    body.Children.Add(open);
}
async Task Install(){
    string? temporary = null;
    try{
        // The raw text is checked for qualification because GetFullPath would resolve a relative
        // path against the current directory.
        var target=Path.GetFullPath(location.Text.Trim());
        // Drive roots fail, e.g. "C:\" trims to "C:", which equals its root. Quotes and control
        // characters are refused because the target is placed unquoted in the argument string
        // below.
        if(!Path.IsPathFullyQualified(location.Text.Trim())||target.TrimEnd('\\')==Path.GetPathRoot(target)?.TrimEnd('\\')||target.Contains('"')||target.Any(char.IsControl))
            throw new IOException("Choose a dedicated, fully qualified app folder.");
        // Only new installs require the folder to be absent or empty.
        if(!existing&&Directory.Exists(target)&&Directory.EnumerateFileSystemEntries(target).Any())throw new IOException("Choose an empty folder for this installation.");
        // The first running process with the app's name aborts installation; using disposes it as
        // the exception leaves.
        foreach(var process in Process.GetProcessesByName(appName))using(process)throw new IOException($"Close {appName}, including its tray icon, then try again.");
        // busy and the installing page are set before any long work begins.
        location.Text=target;busy=true;step=2;Render();
        // A GUID in N format gives each run its own temporary folder.
        temporary=Path.Combine(Path.GetTempPath(),$"RenteVan-Setup-{Guid.NewGuid():N}");Directory.CreateDirectory(temporary);
        var payload=Path.Combine(temporary,"Install.exe");
        // The installer is carried as an embedded resource and written out as Install.exe.
        await using(var source=Assembly.GetExecutingAssembly().GetManifestResourceStream("Installer.exe")??throw new IOException("Installer payload is missing. Download setup again."))
        await using(var destination=File.Create(payload))await source.CopyToAsync(destination);
        // The desktop choice becomes 1 or 0, and the target folder is passed last.
        var startInfo=new ProcessStartInfo(payload){Arguments=$"/S /DESKTOP={(desktop.IsChecked==true?1:0)} /D={target}",UseShellExecute=false,CreateNoWindow=true};
        using var installer=Process.Start(startInfo)??throw new IOException("Could not start installation.");
        // Waiting asynchronously keeps the UI thread free, so the progress bar keeps animating.
        await installer.WaitForExitAsync();
        // Any nonzero exit code is shown to the user in the error message.
        if(installer.ExitCode!=0)throw new IOException($"Setup could not complete (code {installer.ExitCode}). Check the folder is writable and the app is closed, then retry.");
        step=3;Render();
    }catch(Exception exception){step=1;Render();var item=Text(exception.Message,false);item.Foreground=Brushes.IndianRed;body.Children.Add(item);}
    finally{busy=false;if(temporary is not null)try{Directory.Delete(temporary,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
}
}
