/*
 * Builds a login-and-launch window entirely in code and drives the session, the version check and
 * installation through ApiClient, ReleaseVerifier, UpdateInstaller and SecureStore. Button clicks,
 * Enter in the password box and the Loaded event all go through Run, so only one operation is
 * active at a time and its error text lands in _message. A successful login or a restored,
 * unexpired session hides the _login panel and shows _ready. CheckVersion then compares the
 * installed release with the signed latest one and may install it, showing progress and allowing
 * cancellation. The preview flag skips loading and saving preferences, restoring the session and
 * showing stored admin credentials.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Security.Cryptography;
using System.Text.Json;
using Pusula.Loader.Core;
namespace Pusula.Loader;
public sealed partial class LoaderWindow : Window
{
    private readonly ApiClient _api = new();
    /// <summary>
    /// Root folder for session.bin, preferences.bin and the "app" install folder passed to
    /// UpdateInstaller.
    /// </summary>
    private readonly string _home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Pusula","loader");
    /// <summary>
    /// Whether this file exists when the window is built decides whether the two admin buttons are
    /// shown; it is read again through SecureStore on each click.
    /// </summary>
    private readonly string _bootstrap = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Pusula","secrets","admin-login.bin");
    private readonly UpdateInstaller _installer;
    private readonly StackPanel _login = new(), _ready = new();
    private readonly TextBox _username = new() { MaxLength = 60 };
    private readonly PasswordBox _password = new() { MaxLength = 128 };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0,14,0,6), Foreground = new SolidColorBrush(Color.FromRgb(185,207,207)) };
    private readonly TextBlock _account = new() { FontSize=30, FontWeight=FontWeights.Bold, Margin=new(0,0,0,16) };
    private readonly TextBlock _version = new() { TextWrapping=TextWrapping.Wrap, Margin=new(0,0,0,18)};
    private readonly ProgressBar _progress = new() { Minimum=0,Maximum=100,Height=6,Margin=new(0,12,0,12),Visibility=Visibility.Collapsed };
    private readonly Button _loginButton = new() { Content="Giriş yap →" }, _open = new() { Content="Pusula’yı aç ▶" }, _update = new() { Content="Sürümü kontrol et" }, _cancel = new() { Content="İndirmeyi iptal et",Visibility=Visibility.Collapsed };
    private readonly CheckBox _automatic = new() { Content="Yeni sürümleri otomatik yükle", IsChecked=true,Margin=new(0,15,0,10)};
    /// <summary>
    /// Run sets _cancelWork and _work for the active operation so the cancel button and OnClosing
    /// can stop and await it; _closing blocks new work and _closed lets the final Close through.
    /// </summary>
    private CancellationTokenSource? _cancelWork; private Task? _work; private bool _closed,_closing;
    private bool _busy;
    private readonly bool _preview;
    public LoaderWindow(bool preview = false)
    {
        _preview = preview; _installer = new(Path.Combine(_home, "app"));
	    Title="PUSULA Loader · Dümen sende"; Width=960; Height=660; MinWidth=660; MinHeight=540;
	    // A missing record or a null result leaves auto-update on, and any load error is swallowed
	    // so the checkbox keeps its initial true.
	    if (!preview) try { _automatic.IsChecked = SecureStore.Load<Preferences>(Path.Combine(_home, "preferences.bin"))?.AutoUpdate ?? true; } catch { }
	    // Subscribing only after the stored value is applied keeps that initial assignment from
	    // writing the file straight back.
	    if (!preview) { _automatic.Checked += SavePreferences; _automatic.Unchecked += SavePreferences; }
	    Background=(Brush)FindResource("Deep"); Foreground=(Brush)FindResource("Ink"); FontFamily=new("Segoe UI");FontSize=14;
        UseLayoutRounding=true;SnapsToDevicePixels=true;
        var root=new Grid{Background=(Brush)FindResource("Deep")};
        // Three rows: header and footer size to content, and the middle row takes the remaining
        // height.
        root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new());root.RowDefinitions.Add(new(){Height=GridLength.Auto});Content=root;
        var top=new DockPanel{Margin=new(30,20,30,16)}; var account=new Button{Content="Hesabım ↗",HorizontalAlignment=HorizontalAlignment.Right}; account.Click += (_, _) => OpenSite(); DockPanel.SetDock(account,Dock.Right);top.Children.Add(account);top.Children.Add(new TextBlock{Text="✦ PUSULA",FontSize=26,FontWeight=FontWeights.Bold,Foreground=(Brush)FindResource("Gold"),VerticalAlignment=VerticalAlignment.Center});root.Children.Add(top);
        // The form column gets a 1 star share and the art column 0.85, so at full width the form
        // gets about 54% of the space.
        var main=new Grid{Margin=new(38,12,30,12)};main.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});main.ColumnDefinitions.Add(new(){Width=new GridLength(.85,GridUnitType.Star)});Grid.SetRow(main,1);root.Children.Add(main);
        var form=new StackPanel{MaxWidth=440,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Center};form.Children.Add(_login);form.Children.Add(_ready);form.Children.Add(_progress);form.Children.Add(_cancel);form.Children.Add(_message);main.Children.Add(new ScrollViewer{Content=form,HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
        var art=new Image{Stretch=Stretch.UniformToFill,Margin=new(30,0,0,0),Source=new BitmapImage(new Uri("pack://application:,,,/Assets/captain.png"))};Grid.SetColumn(art,1);main.Children.Add(art);
        // Keep the form fully visible whenever the secondary art would clip it.
        main.SizeChanged += (_,e)=>{bool small=e.NewSize.Width<732;art.Visibility=small?Visibility.Collapsed:Visibility.Visible;
            // For example, a 700px wide main grid hides the art and gives its column zero width,
            // and growing past 732px restores the 0.85 star share.
            main.ColumnDefinitions[1].Width=small?new(0):new(.85,GridUnitType.Star);};

        _login.Children.Add(new TextBlock{Text="Rotana devam et.",FontSize=34,FontWeight=FontWeights.Bold,Margin=new(0,0,0,20)});
        _login.Children.Add(new TextBlock{Text="PUSULA hesabınla giriş yap.",Margin=new(0,0,0,14)});
        Label(_login,"Kullanıcı adı"); _login.Children.Add(_username);Label(_login,"Parola");_login.Children.Add(_password);
        _loginButton.Style=(Style)FindResource("Primary");_loginButton.Margin=new(0,20,0,8);_login.Children.Add(_loginButton);
        // Visibility is decided once here, so a record created while the window is open does not
        // reveal these buttons.
        var adminLogin=new Button{Content="Bu bilgisayardaki yöneticiyle giriş",Visibility=File.Exists(_bootstrap)?Visibility.Visible:Visibility.Collapsed};
        // A missing record throws an IOException whose message Run shows; otherwise the stored
        // name and password take the same Login path as typed ones.
        adminLogin.Click += async (_, _) => await Run(async ct => { var admin = SecureStore.Load<BootstrapLogin>(_bootstrap) ?? throw new IOException("Yönetici kaydı bulunamadı."); await Login(admin.Username, admin.Password, ct); });
        _login.Children.Add(adminLogin); var adminInfo=new Button{Content="Web yönetici bilgilerim",Visibility=File.Exists(_bootstrap)?Visibility.Visible:Visibility.Collapsed};adminInfo.Click += (_, _) => ShowAdminCredentials(); _login.Children.Add(adminInfo);
        _login.Children.Add(new TextBlock{Text="Oyun hesabından bağımsız PUSULA girişi.",FontSize=11,Margin=new(0,12,0,0),TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(147,173,176))});
        _ready.Visibility=Visibility.Collapsed;_ready.Children.Add(_account);_ready.Children.Add(_version);
        _open.Style=(Style)FindResource("Primary");_ready.Children.Add(_open);_ready.Children.Add(_update);_ready.Children.Add(_automatic);
        // If LogoutAsync throws, Run shows the error and the cached session file, panels and
        // password box stay as they were.
        var logoutAccount = new Button { Content = "Çıkış yap" }; logoutAccount.Click += async (_, _) => await Run(async _ => { await _api.LogoutAsync(); var file = Path.Combine(_home, "session.bin"); if (File.Exists(file)) File.Delete(file); _ready.Visibility = Visibility.Collapsed; _login.Visibility = Visibility.Visible; _password.Clear(); _message.Text = "Oturum kapatıldı."; }); _ready.Children.Add(logoutAccount);
        var footer=new TextBlock{Text="PUSULA Loader 1.0 · Windows",FontSize=11,Margin=new(30,16,30,18),Foreground=new SolidColorBrush(Color.FromRgb(147,173,176))};Grid.SetRow(footer,2);root.Children.Add(footer);

        // The username is trimmed, but the password is passed exactly as typed.
        _loginButton.Click+= async (_,_)=>await Run(ct=>Login(_username.Text.Trim(),_password.Password,ct));
        _password.KeyDown+= async (_,e)=>{if(e.Key==Key.Enter)await Run(ct=>Login(_username.Text.Trim(),_password.Password,ct));};
        _update.Click+= async (_,_)=>await Run(ct=>CheckVersion(ct, true));
        // MeAsync is awaited before launching, so if it throws the launch is skipped and Run shows
        // the error.
        _open.Click+= async (_,_)=>await Run(async _ => { await _api.MeAsync(); await _installer.LaunchAsync(); _message.Text = "Pusula açıldı."; });
        // This only signals the token of the operation Run is currently running; when idle
        // _cancelWork is null and the click does nothing.
        _cancel.Click+= (_,_)=>_cancelWork?.Cancel();
        // Restoring through Run means clicks made during the restore are dropped until it
        // finishes.
        Loaded+= async (_,_)=>{if(!_preview)await Run(RestoreLogin);};
        Closing+=OnClosing;
    }
    static void Label(StackPanel panel,string text)=>panel.Children.Add(new TextBlock{Text=text,FontSize=12,Margin=new(0,12,0,7)});
    /// <summary>
    /// Loads the bootstrap record into a modal dialog owned by this window; any failure, including
    /// a missing record, shows a fixed message instead of the exception text.
    /// </summary>
    void ShowAdminCredentials()
    {
        if (_preview) return;
        try
        {
            var admin = SecureStore.Load<BootstrapLogin>(_bootstrap) ?? throw new IOException("Yönetici kaydı bulunamadı.");
            var panel = new StackPanel { Margin = new(24) };
            Label(panel, "Kullanıcı adı"); panel.Children.Add(new TextBox { Text = admin.Username, IsReadOnly = true });
            Label(panel, "Parola"); panel.Children.Add(new PasswordBox { Password = admin.Password, IsEnabled = false });
            var copy = new Button { Content = "Parolayı kopyala", Margin = new(0, 16, 0, 12) }; copy.Click += (_,_) => { Clipboard.SetText(admin.Password); copy.Content = "Kopyalandı"; }; panel.Children.Add(copy);
            panel.Children.Add(new TextBlock { Text = "Bu kayıt yalnızca bu Windows hesabında açılır. Web sitesindeki Hesabım sayfasında kullanabilirsin.", TextWrapping = TextWrapping.Wrap, FontSize = 12 });
            var dialog = new Window { Title = "Web yönetici hesabı", Owner = this, Width = 420, Height = 340, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background, Foreground = Foreground, Content = panel };
            dialog.ShowDialog();
        }
        catch { _message.Text = "Yönetici kaydı açılamadı."; }
    }
    static void OpenSite()=>Process.Start(new ProcessStartInfo("https://accounts.example/hesap.html") { UseShellExecute=true });

    /// <summary>
    /// Empty fields are rejected before any network call. The session is saved and the password
    /// cleared only after LoginAsync succeeds, so a failed attempt keeps what was typed. The
    /// version check shares the same token, so the cancel button also stops an install started from
    /// here.
    /// </summary>
    async Task Login(string username,string password,CancellationToken ct)
    {
        if(username.Length<1||password.Length<1)throw new IOException("Kullanıcı adı ve parolayı yazın.");
        _message.Text="Hesap doğrulanıyor…";var result=await _api.LoginAsync(username,password,ct);
	    SecureStore.Save(Path.Combine(_home, "session.bin"), result);
        _password.Clear();ShowAccount(result.User);await CheckVersion(ct, false);
    }
    void ShowAccount(User user){_account.Text="Merhaba, "+user.Username+".";_login.Visibility=Visibility.Collapsed;_ready.Visibility=Visibility.Visible;}
    /// <summary>
    /// Returns quietly when no session is stored or it has expired. For example, ExpiresAt 1000
    /// with the current Unix time 1000 counts as expired. If MeAsync throws, Run shows the error
    /// and the login panel stays visible.
    /// </summary>
    async Task RestoreLogin(CancellationToken ct)
    {
	    var session=SecureStore.Load<LoginResult>(Path.Combine(_home, "session.bin"));if(session is null)return;
        if(session.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return;
        _api.UseToken(session.Token);ShowAccount(await _api.MeAsync(ct));await CheckVersion(ct, false);
    }
	/// <summary>
	/// The signed release is fetched and decoded before the local install is checked, so a decode
	/// failure ends the check without touching local files; requested marks a check the user asked
	/// for.
	/// </summary>
	async Task CheckVersion(CancellationToken ct,bool requested)
    {
        _message.Text="Sürüm kontrol ediliyor…";var signed=await _api.LatestAsync(ct);var release=ReleaseVerifier.Decode(signed);
	    // Only these three exception types mark the install as damaged; damaged leaves local null,
	    // which forces the install branch, while other errors propagate to Run.
	    Release? local=null;bool damaged=false;try{local=await _installer.InstalledAsync(ct);}catch(Exception e) when(e is InvalidDataException or JsonException or CryptographicException){damaged=true;_message.Text="Dosyalar değişmiş; kurulum onarılıyor.";}
        _version.Text="Güncel sürüm: "+release.Version+"\n"+release.Notes;
        // Version.Parse compares numerically, so "2.9.0" is older than "2.26.0" even though it
        // sorts later as a string.
        if(local is null||Version.Parse(local.Version)<Version.Parse(release.Version))
        {
            // A requested check always installs and a damaged install is always repaired; an
            // automatic check with the option off only reports the new release.
            if(!requested&&!damaged&&!(_automatic.IsChecked??false)){_message.Text="Yeni sürüm hazır; Sürümü kontrol et ile yükleyebilirsiniz.";return;}
            _progress.Value=0;_progress.Visibility=Visibility.Visible;_cancel.Visibility=Visibility.Visible;_message.Text="Paket indiriliyor ve doğrulanıyor…";
            // Progress<double> is created on the UI thread, so its updates to the bar are posted
            // back to it; the finally hides the bar and the cancel button even when the install
            // fails or is cancelled.
            try{await _installer.InstallAsync(_api,signed,new Progress<double>(value=>_progress.Value=value),ct);_message.Text="PUSULA "+release.Version+" hazır.";}
            finally{_cancel.Visibility=Visibility.Collapsed;_progress.Visibility=Visibility.Collapsed;}
        }
        else _message.Text="PUSULA "+local.Version+" güncel ve dosyaları doğrulandı.";
    }
    /// <summary>
    /// Handles both Checked and Unchecked; a null IsChecked is saved as false, and a failed save is
    /// only reported.
    /// </summary>
    void SavePreferences(object sender,RoutedEventArgs e)
    {
        try { SecureStore.Save(Path.Combine(_home, "preferences.bin"), new Preferences(_automatic.IsChecked ?? false)); }
        catch { _message.Text = "Güncelleme tercihi kaydedilemedi."; }
    }
    /// <summary>
    /// The only value stored in preferences.bin.
    /// </summary>
    sealed record Preferences(bool AutoUpdate);
}
