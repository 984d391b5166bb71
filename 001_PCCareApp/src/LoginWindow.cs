/*
 * Runs a sign-in dialog with login, register and card-key redeem tabs. On load it first tries to
 * restore a saved session through AuthState; if that works the dialog closes at once with Passed
 * and DialogResult set to true. Login and register results send the user to the redeem tab unless
 * the account is activated and not expired. A successful redeem also closes the dialog. The token
 * and username held in AuthState decide whether redeeming is enabled.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PCCare.App;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        // The restore is started without awaiting, so the window stays usable while the check
        // runs.
        Loaded += (_, _) =>
        {
            UserBox.Focus();
            _ = TrySilentRestoreAsync();
        };
    }

    private async Task TrySilentRestoreAsync()
    {
        SubtitleText.Text = "正在检查登录状态…";
        var (ok, msg) = await AuthState.TryRestoreAsync();
        if (ok) { Passed = true; DialogResult = true; Close(); return; }
        SubtitleText.Text = string.IsNullOrWhiteSpace(msg) ? "登录后即可使用。第一次用请先注册，再用卡密激活。" : msg + "。请登录。";
        if (msg.Contains("联网") || msg.Contains("连不上服务器"))
            SubtitleText.Text = "⚠️ " + msg;
        // A token can still be held after a failed restore, so the user is sent to the redeem tab.
        if (!string.IsNullOrWhiteSpace(AuthState.Token)) { TabRedeem.IsChecked = true; RefreshRedeemPane(); }
    }

    private void Tab_Changed(object sender, RoutedEventArgs e)
    {
        // Returns early if the handler runs before the panels exist, such as while the XAML is
        // still loading.
        if (Panel1 is null || Panel2 is null) return;
        bool redeem = TabRedeem.IsChecked == true;
        Panel1.Visibility = redeem ? Visibility.Collapsed : Visibility.Visible;
        Panel2.Visibility = redeem ? Visibility.Visible : Visibility.Collapsed;
        if (redeem) { RefreshRedeemPane(); CardBox.Focus(); return; }
        ActionButton.Content = TabRegister.IsChecked == true ? "注册" : "登录";
        HintText.Text = TabRegister.IsChecked == true
            ? "用户名 2-20 位，支持中英文数字下划线。密码至少 6 位。"
            : "还没有账号？点上面的「注册」。";
        MsgText.Text = "";
    }

    private void RefreshRedeemPane()
    {
        if (string.IsNullOrWhiteSpace(AuthState.Token))
        {
            RedeemWhoText.Text = "⚠️ 请先到「登录」页登录或注册一个账号，再回来输入卡密。";
            RedeemButton.IsEnabled = false;
        }
        else
        {
            RedeemWhoText.Text = $"当前账号：{AuthState.Username}\n输入卡密即可激活。一张卡只能激活一个账号。";
            RedeemButton.IsEnabled = true;
        }
    }

    private void CardBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var t = CardBox.Text ?? "";
        var clean = t.Replace(" ", "").Replace("\t", "").ToUpperInvariant();
        // Only rewrites when the caret is at or past the cleaned length, so editing mid-text does
        // not move the caret. Example: "ab c" with caret 4 cleans to "ABC"; 4 >= 3, so the box
        // becomes "ABC" with caret 3. Setting Text fires this handler again, but the text is then
        // already clean, so it stops.
        if (clean != t && CardBox.CaretIndex >= clean.Length) { CardBox.Text = clean; CardBox.CaretIndex = clean.Length; }
    }

    private void Action_Click(object sender, RoutedEventArgs e) => _ = DoActionAsync();

    private async Task DoActionAsync()
    {
        var user = (UserBox.Text ?? "").Trim();
        var pass = PassBox.Password ?? "";
        if (user.Length < 2) { Show(MsgText, "请填写用户名。", false); return; }
        if (pass.Length < 6) { Show(MsgText, "密码至少 6 位。", false); return; }
        // The checkbox value is copied into AuthState before any request is made.
        AuthState.RememberMe = RememberCheck.IsChecked == true;
        ActionButton.IsEnabled = false;
        var isRegister = TabRegister.IsChecked == true;
        ActionButton.Content = isRegister ? "注册中…" : "登录中…";
        Show(MsgText, "", true);
        try
        {
            var r = isRegister ? await AuthState.RegisterAsync(user, pass) : await AuthState.LoginAsync(user, pass);
            if (!r.Ok) { Show(MsgText, "❌ " + (r.Error ?? "操作失败"), false); return; }
            if (isRegister)
            {
                // A new account is logged in with the same credentials. If that login fails, the
                // checks below run on the register result instead.
                if ((await AuthState.LoginAsync(user, pass)).Ok)
                {
                    SubtitleText.Text = "注册成功，欢迎 " + user + "！最后一步：输入卡密激活。";
                    TabRedeem.IsChecked = true; RefreshRedeemPane(); CardBox.Focus();
                    return;
                }
            }
            // Only an activated, unexpired account passes. Expired accounts and accounts that are
            // not yet activated both go to the redeem tab.
            if (r.Activated && !r.Expired) { Passed = true; DialogResult = true; Close(); return; }
            if (r.Expired) { SubtitleText.Text = "卡密已在 " + r.ExpiresOn + " 过期，请续费。"; TabRedeem.IsChecked = true; RefreshRedeemPane(); return; }
            SubtitleText.Text = "登录成功，最后一步：输入卡密激活。";
            TabRedeem.IsChecked = true; RefreshRedeemPane(); CardBox.Focus();
        }
        finally { ActionButton.IsEnabled = true; ActionButton.Content = isRegister ? "注册" : "登录"; }
    }

    private void Redeem_Click(object sender, RoutedEventArgs e) => _ = DoRedeemAsync();

    private async Task DoRedeemAsync()
    {
        var card = (CardBox.Text ?? "").Trim().ToUpperInvariant();
        // Only the length is checked here. The format shown in the hint is not enforced.
        if (card.Length < 8) { Show(RedeemMsgText, "请把卡密完整填上（形如 NVR-XXXX-XXXX-XXXX-XXXX）。", false); return; }
        AuthState.RememberMe = RememberCheck.IsChecked == true;
        RedeemButton.IsEnabled = false;
        RedeemButton.Content = "激活中…";
        Show(RedeemMsgText, "", true);
        try
        {
            var r = await AuthState.RedeemAsync(card);
            if (!r.Ok) { Show(RedeemMsgText, "❌ " + (r.Error ?? "激活失败"), false); return; }
            Show(RedeemMsgText, $"✅ 激活成功！有效期到 {r.ExpiresOn}" + (r.DaysLeft.HasValue ? $"（还有 {r.DaysLeft} 天）" : ""), true);
            // The pause of 1.2 seconds leaves the success message on screen before the dialog
            // closes.
            await Task.Delay(1200);
            Passed = true; DialogResult = true; Close();
        }
        finally { RedeemButton.IsEnabled = true; RedeemButton.Content = "激活"; }
    }

    /// <summary>
    /// This is set to true only just before the dialog closes with DialogResult true.
    /// </summary>
    public bool Passed { get; private set; }

    /// <summary>
    /// Sets the text and picks one of two fixed colours from good. A new brush is parsed on each
    /// call.
    /// </summary>
    private static void Show(TextBlock target, string text, bool good)
    {
        target.Text = text;
        target.Foreground = good
            ? (Brush)new BrushConverter().ConvertFromString("#1E7A45")!
            : (Brush)new BrushConverter().ConvertFromString("#C0392B")!;
    }
}
