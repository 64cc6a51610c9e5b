/*
 * Gates entry to the app behind paid activation or a trial, as a WPF lock page. The constructor
 * adapts labels to the plan grade and store data. Loaded creates the page-lifetime token
 * `_visible`, subscribes to the activation coordinator, starts a periodic retry and refreshes
 * trial status. Unloaded tears all of that down, and async handlers check `_visible` after each
 * await so they never touch the page once it is gone. One modal at a time is tracked by `_dialog`,
 * and `SetBusy` keeps overlapping server operations from starting. Outcomes leave the page only
 * through the Activated, TrialStarted and Cancelled events.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CaldeDor.App.Services;
using CaldeDor.Core.V2;
namespace CaldeDor.App.Views;
public partial class LockPage:UserControl
{
/// <summary>
/// BlockMessage is shared by RenderState, ShowFailure and RenderActivation so a blocked product
/// reads the same wherever it is reported; CodeMessage covers both malformed input and
/// server-rejected codes.
/// </summary>
const string SupportPhone="0912-000-0000";const string NetworkMessage="ارتباط با سرور برقرار نشد. لطفاً اتصال اینترنت را بررسی کنید.";const string CodeMessage="کد فعال‌سازی معتبر نیست یا برای این نسخه صادر نشده است.";const string BlockMessage="دسترسی این دستگاه به این نسخه مسدود شده است. لطفاً با پشتیبانی تماس بگیرید.";
/// <summary>
/// _visible is non-null only between Loaded and Unloaded, and its token is the parent of every
/// request the page starts, so unloading cancels them all. _pairingCancellation is linked to it so
/// that CloseDialog can also stop a pairing poll on its own.
/// </summary>
readonly DesktopAccessController _access;CancellationTokenSource? _visible;bool _busy;CancellationTokenSource? _pairingCancellation;
/// <summary>
/// None means no modal is open; nearly every click handler returns early unless the dialog is None,
/// so two flows never overlap.
/// </summary>
enum DialogKind{None,ManualCode,Purchase,Support,Pairing,Help}
/// <summary>
/// _dialogTrigger is the button that opened the modal; focus returns to it on close and
/// RetryPairing reuses it. _backgroundOffset holds the LockScroll position restored by CloseDialog.
/// _preparedMessage is rebuilt by each OpenDialog and stays empty until the first one.
/// </summary>
readonly ILockDesktopActions _desktopActions;readonly StoreDestinations _storeDestinations;DialogKind _dialog;Button? _dialogTrigger;double _backgroundOffset;string _preparedMessage="";
/// <summary>
/// The timer runs every 15 seconds but only retries while the server was unreachable and no modal
/// is open. _activationCancellation is set only during a manual code redemption, so closing its
/// dialog cancels that request. _renderAfterDialog defers a trial refresh that finished while a
/// modal was up.
/// </summary>
readonly System.Windows.Threading.DispatcherTimer _lockRefresh=new(){Interval=TimeSpan.FromSeconds(15)};CancellationTokenSource? _activationCancellation;bool _renderAfterDialog;
/// <summary>
/// _entering locks the progress panel into its activated look and disables waiting controls;
/// _standalone is true when the grade is None and switches the page to game wording.
/// </summary>
readonly PaidActivationCoordinator _activation;bool _connectedThisVisit;bool _entering;readonly bool _resumeWaiting;readonly string _productTitle;readonly bool _standalone;
public event EventHandler? Activated;public event EventHandler? TrialStarted;public event EventHandler? Cancelled;
/// <summary>
/// Null dependencies fall back to the Windows desktop actions, the embedded store list and a new
/// coordinator bound to the same access controller. The trial button stays disabled until the first
/// refresh reports a state. Each Loaded makes a fresh `_visible`, so the page can be shown again
/// after unloading. A pending wait is resumed in the background only if it can go online and is not
/// already running. Unloaded stops a coordinator only in StartupRecovery mode; a Waiting run is
/// left as it is.
/// </summary>
public LockPage(DesktopAccessController access,ILockDesktopActions? desktopActions=null,StoreDestinations? storeDestinations=null,PaidActivationCoordinator? activation=null,bool resumeWaiting=true,string? productTitle=null){_resumeWaiting=resumeWaiting;_access=access;_standalone=access.Grade==PlanGrade.None;_productTitle=productTitle??"دانوکا — پایه "+AppBranding.GradeName(access.Grade);_desktopActions=desktopActions??new WindowsLockDesktopActions();_storeDestinations=storeDestinations??StoreDestinations.LoadEmbedded();_activation=activation??new PaidActivationCoordinator(access);InitializeComponent();if(access.Grade==PlanGrade.None)TrialButton.Content="آزمایش نسخه";WaitPurchaseButton.Content=_storeDestinations.ForProduct(access.Sku)is null?"راهنمای خرید":"باز کردن صفحه خرید";ConnectButton.IsEnabled=access.Provisioning is not null;ConnectButton.ToolTip=access.Provisioning is null?"اتصال تجاری تا تأیید امنیت و کلیدهای رسمی بسته است.":"تأیید مرورگر؛ دریافت مجوز فقط در برنامه";PurchaseButton.Content=_storeDestinations.ForProduct(access.Sku)is null?"راهنمای خرید":"خرید این نسخه";ActivationTitle.Text="فعال‌سازی "+_productTitle;HwidText.Text=access.Username;TrialCountText.Text="در حال بررسی فرصت‌های آزمایشی…";TrialButton.IsEnabled=false;if(_standalone){IdentityLabel.Visibility=IdentityBox.Visibility=ConnectButton.Visibility=Visibility.Collapsed;ActivationTitle.Text=_productTitle;IntroText.Text="اگر بازی را خریده‌اید، آن را فعال کنید. می‌توانید بازی را دو بار رایگان هم امتحان کنید.";TrialButton.Content="آزمایش رایگان";ActivateButton.Content="فعال‌سازی بازی";ManualCodeButton.Content="کد فعال‌سازی دارم";if(_storeDestinations.ForProduct(access.Sku)is not null)PurchaseButton.Content="خرید بازی";}Loaded+=async(_,_)=>{_visible=new();_activation.Changed+=Activation_Changed;_lockRefresh.Start();if(_resumeWaiting&&_activation.HasPendingIntent&&_activation.CanCheckOnline&&!_activation.IsRunning)_ = _activation.StartWaitingAsync(true);RenderActivation();await RefreshTrialAsync();};Unloaded+=(_,_)=>{_lockRefresh.Stop();_visible?.Cancel();_visible?.Dispose();_visible=null;CloseDialog(false);_activation.Changed-=Activation_Changed;if(_activation.Mode==PaidActivationMode.StartupRecovery&&_activation.IsRunning)_activation.Stop(false);};
// RefreshTrialAsync itself returns when busy or unloaded, so a tick during another operation does
// nothing.
_lockRefresh.Tick+=async(_, _)=>{if(_access.State==DesktopAccessState.ConnectionUnavailable&&_dialog==DialogKind.None)await RefreshTrialAsync();};}
/// <summary>
/// Empty text hides the status panel; error selects the dark red text and tint, otherwise the
/// InkBrush resource.
/// </summary>
void Message(string text,bool error=false){StatusText.Text=text;StatusPanel.Visibility=string.IsNullOrEmpty(text)?Visibility.Collapsed:Visibility.Visible;StatusText.Foreground=error?new SolidColorBrush(Color.FromRgb(0x8B,0,0)):(Brush)FindResource("InkBrush");StatusPanel.Background=new SolidColorBrush(error?Color.FromArgb(0x14,0x8B,0,0):Color.FromArgb(0x10,0x46,0x5A,0x14));}
/// <summary>Shows the trial count and a single status message for the current access state.</summary>
private void RenderState(){UpdateTrialButton();TrialCountText.Text=_access.TrialRemaining is {} c?Persian(c)+" فرصت باقی‌مانده":"فرصت‌های آزمایشی هنوز بررسی نشده است.";if(NeedsAccount)TrialCountText.Text="برای فعال‌سازی یا آزمایش، بازی را به حساب دانوکا وصل کنید.";string text=_access.State switch{DesktopAccessState.TrialExhausted=>"فرصت‌های آزمایشی این نسخه به پایان رسیده است.",DesktopAccessState.ProductBlocked=>BlockMessage,DesktopAccessState.ConnectionUnavailable=>"ارتباط با سرور برقرار نشد. برای فعال‌سازی اولیه یا شروع آزمایش به اینترنت نیاز دارید.",DesktopAccessState.EnrollmentRequired=>NeedsAccount?"":"اتصال امن این دستگاه کامل نشده است. لطفاً با پشتیبانی تماس بگیرید.",_=>""};
    // Only ConnectionUnavailable and ProductBlocked are styled as errors. EnrollmentRequired shows
    // nothing when an account connection is pending, because TrialCountText already asks for it.
    Message(text,_access.State is DesktopAccessState.ConnectionUnavailable or DesktopAccessState.ProductBlocked);
    // Runs after the state message and replaces it, so a revoked or invalid stored license wins
    // over any state text; Revoked is checked first.
    if(_access.LocalLicenseState==DesktopAccessState.Revoked)Message("مجوز این نسخه لغو شده است. لطفاً با پشتیبانی تماس بگیرید.",true);else if(_access.LocalLicenseState==DesktopAccessState.InvalidLicense)Message("مجوز ذخیره‌شده معتبر نیست. لطفاً فعال‌سازی نسخه را دوباره بررسی کنید.",true);}
/// <summary>Enables the trial button only when a trial can be started or an account connection is needed.</summary>
private void UpdateTrialButton(){TrialButton.IsEnabled=!_busy&&(_access.State is DesktopAccessState.TrialAvailable or DesktopAccessState.ConnectionUnavailable||NeedsAccount&&_access.State!=DesktopAccessState.ProductBlocked);if(_standalone)TrialButton.Content=_access.State==DesktopAccessState.TrialAvailable?"شروع بازی آزمایشی":"آزمایش رایگان";}
/// <summary>
/// The connect button stays disabled whenever provisioning is absent, busy or not. The code box
/// stays editable while busy unless lockCodeInput is set, which only manual redemption does.
/// NeedsAccount is false when there is no provisioning at all, so such builds never route into
/// pairing.
/// </summary>
void SetBusy(bool busy,bool lockCodeInput=false){_busy=busy;ConnectButton.IsEnabled=!busy&&_access.Provisioning is not null;ActivateButton.IsEnabled=RedeemButton.IsEnabled=!busy;ActivationCodeInput.IsEnabled=!busy||!lockCodeInput;UpdateTrialButton();}bool NeedsAccount=>_access.Provisioning is not null&&!_access.HasLocalEnrollment;

/// <summary>Keeps remote refresh from redrawing while a modal trigger remains active.</summary>
private async Task RefreshTrialAsync(){if(_busy||_visible is null)return;SetBusy(true);try{await _access.RefreshTrialStatusAsync(_visible.Token);
    // A null `_visible` after the await means the page unloaded, so nothing is drawn. With a modal
    // open the render is deferred to CloseDialog instead of changing the page behind it.
    // Cancellation is swallowed silently.
    if(_visible is not null)if(_dialog==DialogKind.None){RenderState();}else _renderAfterDialog=true;}catch(OperationCanceledException){}finally{SetBusy(false);}}
/// <summary>Formats remaining-trial counts with Persian digits.</summary>
static string Persian(int number)=>PersianText.Digits(number.ToString());
/// <summary>
/// Copying is ignored while a modal is open.
/// </summary>
void CopyHwid_Click(object sender,RoutedEventArgs e){if(_dialog==DialogKind.None)Copy(_access.Username,"شناسه کاربری کپی شد.");}
void CopyPhone_Click(object sender,RoutedEventArgs e)=>Copy(SupportPhone,"شماره پشتیبانی کپی شد.");
/// <summary>
/// Copies the raw message without the bidi marks added for display in OpenDialog.
/// </summary>
void CopyMessage_Click(object sender,RoutedEventArgs e)=>Copy(_preparedMessage,"پیام آماده کپی شد.");
/// <summary>Copies the provided value and reports whether it worked.</summary>
private void Copy(string text,string message){try{_desktopActions.CopyText(text);CopyFeedback(message,false);}catch{CopyFeedback("کپی نشد؛ دوباره تلاش کنید.",true);}}
/// <summary>Reports copy outcomes in the same state owner as the focused dialog.</summary>
private void CopyFeedback(string text,bool error){if(_dialog==DialogKind.None){Message(text,error);return;}ModalFeedback.Text=text;ModalFeedback.Foreground=error?new SolidColorBrush(Color.FromRgb(0x8B,0,0)):(Brush)FindResource("InkBrush");}
/// <summary>
/// Without a local enrollment the code can't be redeemed, so pairing runs first and
/// FinishConnection reopens this dialog because the trigger is ManualCodeButton.
/// </summary>
async void ManualCode_Click(object sender,RoutedEventArgs e){if(_dialog!=DialogKind.None)return;if(NeedsAccount){await ConnectAsync(ManualCodeButton);return;}OpenDialog(DialogKind.ManualCode,ManualCodeButton);}
/// <summary>
/// The field check covers the event being raised before that named element has been assigned.
/// </summary>
void Code_TextChanged(object sender,TextChangedEventArgs e){if(CodeFeedback is not null)CodeFeedback.Text="";}
/// <summary>
/// Support passes its sender as trigger, so any button wired to it gets focus back on close.
/// </summary>
void Help_Click(object sender,RoutedEventArgs e){if(_dialog==DialogKind.None)OpenDialog(DialogKind.Help,HelpButton);}void Support_Click(object sender,RoutedEventArgs e){if(_dialog==DialogKind.None)OpenDialog(DialogKind.Support,(Button)sender);}
/// <summary>Opens the product's purchase page, or the local purchase guide when there is none or it cannot be opened.</summary>
void Purchase_Click(object sender,RoutedEventArgs e){if(_dialog!=DialogKind.None)return;var product=_storeDestinations.ForProduct(_access.Sku);if(product is not null)try{_desktopActions.OpenProductPage(product);Message("صفحه خرید این نسخه در مرورگر باز شد.");return;}catch{OpenDialog(DialogKind.Purchase,PurchaseButton);CopyFeedback("صفحه خرید باز نشد. می‌توانید از راهنمای زیر استفاده کنید.",true);return;}OpenDialog(DialogKind.Purchase,PurchaseButton);}
/// <summary>
/// Passes the clicked button so FinishConnection and the pairing text can tell which action led to
/// the connection.
/// </summary>
async void Connect_Click(object sender,RoutedEventArgs e)=>await ConnectAsync((Button)sender);
/// <summary>Pairs this device with an account through the browser, polling until it is confirmed or the code expires.</summary>
private async Task ConnectAsync(Button trigger){if(_dialog!=DialogKind.None||_access.Provisioning is null||_busy)return;SetBusy(true);ConnectingOverlay.Visibility=Visibility.Visible;_pairingCancellation?.Dispose();_pairingCancellation=CancellationTokenSource.CreateLinkedTokenSource(_visible?.Token??CancellationToken.None);var cancellation=_pairingCancellation.Token;
// A true ResumeAsync means an earlier pairing already completed, so no new code is shown. Busy is
// cleared before RefreshTrialAsync because that method returns at once while _busy is set.
try{if(await _access.Provisioning.ResumeAsync(cancellation)){ConnectingOverlay.Visibility=Visibility.Collapsed;await _access.ReloadProvisionedIdentityAsync(cancellation);SetBusy(false);await RefreshTrialAsync();FinishConnection(trigger);return;}
// The cancellation check after BeginAsync keeps the dialog from opening if the page unloaded while
// the code was being fetched. Opening the Pairing dialog makes the finally block skip restoring
// focus.
var pair=await _access.Provisioning.BeginAsync(cancellation);cancellation.ThrowIfCancellationRequested();ConnectingOverlay.Visibility=Visibility.Collapsed;OpenDialog(DialogKind.Pairing,trigger);PairingIdText.Text=pair.Id;PairingCodeText.Text=pair.BrowserCode;PairingProgress.Visibility=Visibility.Visible;PairingFeedback.Text="در انتظار تأیید در مرورگر… پس از تأیید، اتصال خودکار کامل می‌شود. کد پنج دقیقه اعتبار دارد.";
// Polls every 5 seconds until ExpiresAt; a five-minute code allows about 60 checks. CloseDialog
// cancels _pairingCancellation, so the identity reload afterwards uses the page token instead.
// Closing the dialog mid-wait makes Task.Delay throw OperationCanceledException, which ends the
// loop silently.
while(DateTimeOffset.UtcNow<pair.ExpiresAt){await Task.Delay(TimeSpan.FromSeconds(5),cancellation);if(await _access.Provisioning.CompleteAsync(cancellation)){CloseDialog();await _access.ReloadProvisionedIdentityAsync(_visible?.Token??CancellationToken.None);SetBusy(false);await RefreshTrialAsync();FinishConnection(trigger);return;}}
// Reached only when the code expired without confirmation; the code text is cleared so an expired
// code is not copied.
PairingCodeText.Clear();PairingFeedback.Text="مهلت اتصال تمام شد. دوباره تلاش کنید.";RetryPairingButton.Visibility=Visibility.Visible;
}catch(OperationCanceledException){}catch(Exception ex){if(_dialog==DialogKind.Pairing){PairingFeedback.Text="اتصال کامل نشد. اینترنت را بررسی کنید و دوباره تلاش کنید.";RetryPairingButton.Visibility=Visibility.Visible;}else ShowFailure(ex,false);}
finally{ConnectingOverlay.Visibility=Visibility.Collapsed;PairingProgress.Visibility=Visibility.Collapsed;SetBusy(false);if(_dialog==DialogKind.None&&_visible is not null&&trigger.IsVisible&&!_activation.IsRunning)trigger.Focus();}
}
/// <summary>
/// A manual-code trigger reopens the code dialog. A trial trigger with a trial now available just
/// reports success and leaves the start to the user. Every other case, including a trial trigger
/// with no trial left, starts waiting for a license.
/// </summary>
void FinishConnection(Button trigger){if(_visible is null)return;Message("حساب شما متصل شد.");if(trigger==ManualCodeButton)OpenDialog(DialogKind.ManualCode,ManualCodeButton);else if(trigger!=TrialButton||_access.State!=DesktopAccessState.TrialAvailable)BeginWaitingAfterConnect();}
/// <summary>
/// The trigger is saved before CloseDialog clears `_dialogTrigger`, and the dialog is closed first
/// because ConnectAsync refuses to run while one is open.
/// </summary>
async void RetryPairing_Click(object sender,RoutedEventArgs e){if(_dialog!=DialogKind.Pairing||_busy||_dialogTrigger is null)return;var trigger=_dialogTrigger;CloseDialog(false);await ConnectAsync(trigger);}
/// <summary>
/// Feedback goes to the pairing panel rather than ModalFeedback, since the pairing panel is the
/// visible one here.
/// </summary>
void CopyPairingId_Click(object sender,RoutedEventArgs e){try{_desktopActions.CopyText(PairingIdText.Text);PairingFeedback.Text="شناسه کپی شد.";}catch{PairingFeedback.Text="کپی ممکن نشد؛ متن را انتخاب کنید.";}}
void CopyPairingCode_Click(object sender,RoutedEventArgs e){try{_desktopActions.CopyText(PairingCodeText.Text);PairingFeedback.Text="کد کپی شد؛ فقط در صفحهٔ اتصال وارد کنید.";}catch{PairingFeedback.Text="کپی ممکن نشد؛ متن را انتخاب کنید.";}}
/// <summary>
/// Only the outcome is reported; completion is picked up by the polling loop in ConnectAsync.
/// </summary>
void OpenConnect_Click(object sender,RoutedEventArgs e){try{_desktopActions.OpenConnectPage();PairingFeedback.Text="اتصال را در مرورگر کامل کنید و سپس به بازی برگردید.";}catch{PairingFeedback.Text="صفحه باز نشد. نشانی رسمی صفحهٔ اتصال را در مرورگر باز کنید.";}}
/// <summary>Shows the modal for the given kind, resetting its content and moving focus into it.</summary>
private void OpenDialog(DialogKind kind,Button trigger){_backgroundOffset=LockScroll.VerticalOffset;_dialog=kind;_dialogTrigger=trigger;string grade=_access.Grade==PlanGrade.None?_productTitle:"پایه "+AppBranding.GradeName(_access.Grade);
// Support is the default arm. A grade of None uses the product title in place of a grade name.
ModalTitle.Text=kind switch{DialogKind.Help=>"راهنمای شروع بازی",DialogKind.Pairing=>"اتصال به حساب دانوکا",DialogKind.ManualCode=>"ثبت کد فعال‌سازی",DialogKind.Purchase=>"راهنمای خرید — "+grade,_=>_access.Grade==PlanGrade.None?"پشتیبانی — "+_productTitle:"پشتیبانی دانوکا — "+grade};
// Pairing text depends on the trigger: manual code, trial, then activate or standalone, then a
// generic browser-only notice.
ModalDescription.Text=kind switch{
DialogKind.Help=>"",
DialogKind.Pairing=>trigger==ManualCodeButton?"برای ثبت کد فعال‌سازی، ابتدا حساب خود را در مرورگر وصل کنید. پس از بازگشت، کد فعال‌سازی را همین‌جا وارد کنید.":trigger==TrialButton?"صفحهٔ اتصال را در مرورگر باز کنید و شناسه و کد زیر را وارد کنید. پس از تأیید شمارهٔ همراه، به برنامه برگردید و آزمایش را شروع کنید.":(trigger==ActivateButton||_standalone)?"صفحهٔ اتصال را در مرورگر باز کنید و شناسه و کد زیر را وارد کنید. با همان شمارهٔ همراهی وارد شوید که با آن خرید کرده‌اید.":"شناسه و کد را فقط در صفحهٔ اتصال وارد کنید. مرورگر دستگاه را تأیید می‌کند؛ مجوز فقط در همین برنامه دریافت می‌شود.",
DialogKind.ManualCode=>"کد این نسخه را وارد کنید. ثبت کد به اتصال اینترنت نیاز دارد.",
DialogKind.Purchase=>"خرید و فعال‌سازی این نسخه در چهار قدم:",_=>"برای دریافت راهنمایی، شماره یا پیام آماده را کپی کنید و با پشتیبانی تماس بگیرید."};
// Help shows its own panel and no description; every open sets both, so the previous kind's choice
// never carries over.
ModalDescription.Visibility=kind==DialogKind.Help?Visibility.Collapsed:Visibility.Visible;HelpPanel.Visibility=kind==DialogKind.Help?Visibility.Visible:Visibility.Collapsed;
// The retry button is hidden again on each open. The prepared message labels itself a purchase
// request only for Purchase, and a support request otherwise.
RetryPairingButton.Visibility=Visibility.Collapsed;_preparedMessage="سلام\n"+(kind==DialogKind.Purchase?"درخواست خرید":"درخواست پشتیبانی")+" "+_productTitle+"\nشناسه کاربری: "+_access.Username+"\nسپاسگزارم";
// Only the displayed copy wraps the user name in U+202A…U+202C so it keeps left-to-right order
// inside right-to-left text; the copied message stays plain. All panels are set by kind, so
// exactly one content panel shows.
PreparedMessageText.Text=_preparedMessage.Replace(_access.Username,"\u202A"+_access.Username+"\u202C");CodeFeedback.Text=ModalFeedback.Text="";ManualCodePanel.Visibility=kind==DialogKind.ManualCode?Visibility.Visible:Visibility.Collapsed;ContactPanel.Visibility=kind==DialogKind.Support?Visibility.Visible:Visibility.Collapsed;PurchaseGuidePanel.Visibility=kind==DialogKind.Purchase?Visibility.Visible:Visibility.Collapsed;PairingPanel.Visibility=kind==DialogKind.Pairing?Visibility.Visible:Visibility.Collapsed;
// Disabling LockScroll keeps the background from scrolling or taking focus while the modal is up.
ModalOverlay.Visibility=Visibility.Visible;LockScroll.IsEnabled=false;
// UpdateLayout lets newly visible elements accept focus at once. The code box falls back to the
// close button when it is disabled.
ModalScroll.ScrollToTop();UpdateLayout();FrameworkElement focus=kind switch{DialogKind.ManualCode=>ActivationCodeInput.IsEnabled?ActivationCodeInput:(FrameworkElement)CloseModalButton,DialogKind.Support=>CopyPhoneButton,DialogKind.Pairing=>OpenConnectButton,_=>CloseModalButton};FocusManager.SetFocusedElement(ModalOverlay,focus);focus.Focus();}
/// <summary>Cancels pending dialog operations, hides the modal and restores focus and scroll position.</summary>
private void CloseDialog(bool restoreFocus=true){if(_dialog==DialogKind.None)return;_activationCancellation?.Cancel();_pairingCancellation?.Cancel();PairingCodeText.Clear();PairingIdText.Clear();ActivationCodeInput.Clear();_dialog=DialogKind.None;ModalOverlay.Visibility=ManualCodePanel.Visibility=ContactPanel.Visibility=PairingPanel.Visibility=PurchaseGuidePanel.Visibility=Visibility.Collapsed;LockScroll.IsEnabled=true;if(_renderAfterDialog&&_visible is not null){_renderAfterDialog=false;RenderState();}if(restoreFocus)_dialogTrigger?.Focus();LockScroll.ScrollToVerticalOffset(_backgroundOffset);_dialogTrigger=null;}
/// <summary>
/// Marking bring-into-view handled stops the request at the modal, so focus moves inside it don't
/// scroll ancestors such as LockScroll.
/// </summary>
void CloseModal_Click(object sender,RoutedEventArgs e)=>CloseDialog();void Modal_RequestBringIntoView(object sender,RequestBringIntoViewEventArgs e)=>e.Handled=true;
/// <summary>Keeps wrapped actions usable at narrow width and short height.</summary>
private void Page_SizeChanged(object sender,SizeChangedEventArgs e){if(PrimaryActions is not null)PrimaryActions.Columns=e.NewSize.Width<520||ActivationProgressPanel.IsVisible?1:2;if(ModalCard is not null){bool compact=e.NewSize.Height<480;ModalCard.MaxHeight=Math.Max(1,e.NewSize.Height-32);ModalCard.Padding=new(compact?12:20);ModalTitle.FontSize=compact?20:22;ModalTitle.Margin=new(0,0,0,compact?8:12);}}
/// <summary>
/// Escape closes any modal first. Paging keys always scroll the active viewer, while arrows, Home
/// and End scroll only when focus is not in a TextBox, so caret movement still works there.
/// </summary>
void Page_PreviewKeyDown(object sender,KeyEventArgs e){if(e.Key==Key.Escape&&_dialog!=DialogKind.None){CloseDialog();e.Handled=true;return;}var viewer=_dialog==DialogKind.None?LockScroll:ModalScroll;if(e.Key==Key.Next){viewer.PageDown();e.Handled=true;}else if(e.Key==Key.Prior){viewer.PageUp();e.Handled=true;}else if(!(Keyboard.FocusedElement is TextBox)){if(e.Key==Key.Down){viewer.LineDown();e.Handled=true;}else if(e.Key==Key.Up){viewer.LineUp();e.Handled=true;}else if(e.Key==Key.Home){viewer.ScrollToTop();e.Handled=true;}else if(e.Key==Key.End){viewer.ScrollToBottom();e.Handled=true;}}}
/// <summary>
/// Wheel deltas come in steps of 120. With 3 wheel lines a step moves 3×16 = 48 pixels, and a
/// positive delta scrolls up. A negative WheelScrollLines setting means page-at-a-time, so the
/// viewport height is used. With a modal open but nothing to scroll, the wheel is still swallowed
/// so the background stays put.
/// </summary>
void Page_PreviewMouseWheel(object sender,MouseWheelEventArgs e){var viewer=_dialog==DialogKind.None?LockScroll:ModalScroll;if(viewer.ScrollableHeight>0){double lines=SystemParameters.WheelScrollLines<0?viewer.ViewportHeight:SystemParameters.WheelScrollLines*16;viewer.ScrollToVerticalOffset(viewer.VerticalOffset-e.Delta/120.0*lines);e.Handled=true;}else if(_dialog!=DialogKind.None)e.Handled=true;}
/// <summary>
/// Any of the four activation-code error codes maps to CodeMessage, and cancellation is treated
/// like a network failure. Manual failures show inside the code dialog, others in the status panel.
/// </summary>
void ShowFailure(Exception ex,bool manual){string message=ex is EnrollmentRequiredException?"اتصال امن این دستگاه کامل نشده است. لطفاً با پشتیبانی تماس بگیرید.":ex is V2ApiException api?api.Code switch{"PRODUCT_BLOCKED"=>BlockMessage,"ACCOUNT_RESTRICTED"=>"دسترسی حساب محدود شده است. لطفاً با پشتیبانی تماس بگیرید.","RATE_LIMITED"=>"تعداد درخواست‌ها زیاد است. کمی بعد دوباره تلاش کنید.","ACTIVATION_CODE_INVALID" or "ACTIVATION_CODE_EXPIRED" or "ACTIVATION_CODE_CANCELLED" or "ACTIVATION_CODE_USED"=>CodeMessage,_=>"فعال‌سازی انجام نشد. لطفاً دوباره تلاش کنید یا با پشتیبانی تماس بگیرید."}:ex is HttpRequestException or OperationCanceledException?NetworkMessage:"فعال‌سازی انجام نشد. لطفاً دوباره تلاش کنید یا با پشتیبانی تماس بگیرید.";if(manual)CodeFeedback.Text=message;else Message(message,true);}
/// <summary>Redeems a manual activation code or picks up the license, reporting failures in place.</summary>
private async Task ActivateAsync(bool manual){if(_busy||_visible is null)return;if(manual){try{ActivationCode.Normalize(ActivationCodeInput.Text);}catch(ArgumentException){CodeFeedback.Text=CodeMessage;ActivationCodeInput.Focus();return;}}
// Manual input is locked while redeeming. The request token is linked to `_visible` and disposed
// at method end, and it is published only for manual redemption so CloseDialog can cancel it.
SetBusy(true,manual);if(manual)CodeFeedback.Text="در حال فعال‌سازی نسخه…";else Message("در حال فعال‌سازی نسخه…");using CancellationTokenSource requestCancellation=CancellationTokenSource.CreateLinkedTokenSource(_visible.Token);if(manual)_activationCancellation=requestCancellation;
try{if(manual)await _access.RedeemActivationCodeAsync(ActivationCodeInput.Text,requestCancellation.Token);else await _access.PickupLicenseAsync(requestCancellation.Token);
// Success requires IsPurchased after the call; the activate button is relabeled because
// Activate_Click now raises Activated. Purchase sync runs unawaited. A cancellation is reported
// only if this request's own token was not cancelled, so a close or unload stays silent and any
// other cancellation shows as a network failure.
if(_visible is not null&&_access.IsPurchased){ActivationCodeInput.Clear();CloseDialog();ManualCodeButton.IsEnabled=PurchaseButton.IsEnabled=false;Message("نسخه شما فعال شد. از این پس می‌توانید بدون اینترنت بازی کنید.");ActivateButton.Content="ورود به بازی";_ = _access.SynchronizePurchasedAsync();}}catch(OperationCanceledException ex){if(_visible is not null&&!requestCancellation.IsCancellationRequested){if(!manual)Message("");ShowFailure(ex,manual);}}catch(Exception ex){if(_visible is not null){if(!manual)Message("");ShowFailure(ex,manual);}}finally{_activationCancellation=null;SetBusy(false);if(_visible is not null&&_access.IsPurchased&&_dialog==DialogKind.None)ActivateButton.Focus();}}
/// <summary>Enters when purchased; otherwise connects the account, picks up a revoked license again, or starts waiting for the license.</summary>
private async void Activate_Click(object sender,RoutedEventArgs e){if(_dialog!=DialogKind.None)return;if(_access.IsPurchased){Activated?.Invoke(this,EventArgs.Empty);return;}if(_busy||_visible is null)return;if(NeedsAccount){await ConnectAsync(ActivateButton);return;}if(_access.LocalLicenseState==DesktopAccessState.Revoked)await ActivateAsync(false);else{_ = _activation.StartWaitingAsync(true);RenderActivation();CancelWaitButton.Focus();}}

/// <summary>Starts waiting for the license after the account was connected.</summary>
private void BeginWaitingAfterConnect(){if(_visible is null||_access.IsPurchased||!_activation.CanCheckOnline)return;_connectedThisVisit=true;_ = _activation.StartWaitingAsync(_access.Grade!=PlanGrade.None);RenderActivation();if(_dialog==DialogKind.None)CancelWaitButton.Focus();}
/// <summary>Runs one immediate license check.</summary>
private void CheckNow_Click(object sender,RoutedEventArgs e){if(_dialog!=DialogKind.None||_visible is null||_entering)return;_ = _activation.CheckNowAsync();RenderActivation();}
/// <summary>Stops waiting for the license and returns focus to the activate button.</summary>
private void CancelWait_Click(object sender,RoutedEventArgs e){if(_dialog!=DialogKind.None||_entering)return;_activation.Stop(true);_connectedThisVisit=false;Message(_access.IsPurchased?"":"انتظار برای مجوز لغو شد. هر زمان خرید کامل شد، «فعال‌سازی نسخه» را انتخاب کنید.");ActivateButton.Focus();}
/// <summary>Reflects coordinator state on the UI thread without making its background threads own controls.</summary>
private void Activation_Changed(object? sender,EventArgs e){if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(()=>Activation_Changed(sender,e));return;}if(_visible is not null)RenderActivation();}
/// <summary>Shows the activation as succeeded.</summary>
public void ShowActivationSucceeded(){_entering=true;RenderActivation();}

/// <summary>Shows the entering state in place of the remaining activation controls.</summary>
public void ShowEntering(){_entering=true;RenderActivation("در حال ورود به دانوکا…");}void RenderActivation(string? enteringText=null){if(ActivationProgressPanel is null)return;var phase=_activation.Phase;bool oneShot=_activation.Mode==PaidActivationMode.StartupRecovery,waiting=_activation.Mode==PaidActivationMode.Waiting&&_activation.IsRunning,pausedWait=_activation.Mode==PaidActivationMode.Waiting&&!_activation.IsRunning&&phase is PaidActivationPhase.EnrollmentRequired or PaidActivationPhase.ProductBlocked or PaidActivationPhase.ProductUnavailable or PaidActivationPhase.AccountRestricted or PaidActivationPhase.LicenseRevoked or PaidActivationPhase.InvalidLicense;bool active=_entering||oneShot||waiting||pausedWait;ActivationProgressPanel.Visibility=active?Visibility.Visible:Visibility.Collapsed;ActivateButton.Visibility=active?Visibility.Collapsed:Visibility.Visible;TrialButton.Visibility=TrialCountText.Visibility=_entering?Visibility.Collapsed:Visibility.Visible;PrimaryActions.Columns=!active&&!(ActualWidth>0&&ActualWidth<520)?2:1;
// Reached only when the panel is active: entering, a StartupRecovery run, a running wait, or a
// stopped wait that ended in one of the listed blocking phases. Entering forces the Activated
// text, and its detail can be replaced by the caller's text. Checking and any unlisted phase use
// the default arm.
if(!active)return;if(_entering)phase=PaidActivationPhase.Activated;var (phaseText,detail)=phase switch{PaidActivationPhase.Activated=>("نسخه شما فعال شد",enteringText??"از این پس می‌توانید بدون اینترنت بازی کنید."),PaidActivationPhase.RetrievingLicense=>("مجوز آماده است؛ در حال فعال‌سازی…","مجوز امضاشده دریافت و روی این دستگاه بررسی می‌شود."),PaidActivationPhase.WaitingForPurchase=>("در انتظار تکمیل خرید و آماده‌شدن مجوز…","خرید را در سایت کامل کنید. پس از تأیید پرداخت، مجوز به‌طور خودکار دریافت و نسخه فعال می‌شود."),PaidActivationPhase.NetworkUnavailable=>("ارتباط برقرار نشد؛ تلاش مجدد امکان‌پذیر است","برای فعال‌سازی اولیه به اینترنت نیاز دارید. بررسی به‌طور خودکار تکرار می‌شود."),PaidActivationPhase.RateLimited=>("تعداد درخواست‌ها زیاد است","بررسی کمی بعد به‌طور خودکار تکرار می‌شود."),PaidActivationPhase.Cancelled=>("بررسی خودکار متوقف شد","اگر خرید را کامل کرده‌اید، «بررسی دوباره» را انتخاب کنید."),PaidActivationPhase.EnrollmentRequired=>("اتصال امن دستگاه لازم است","لطفاً «اتصال به حساب» را انتخاب کنید."),PaidActivationPhase.ProductBlocked=>("دسترسی مسدود است",BlockMessage),PaidActivationPhase.ProductUnavailable=>("فعال‌سازی این نسخه فعلاً در دسترس نیست","لطفاً بعداً تلاش کنید یا با پشتیبانی تماس بگیرید."),PaidActivationPhase.AccountRestricted=>("دسترسی حساب محدود شده است","لطفاً با پشتیبانی تماس بگیرید."),PaidActivationPhase.LicenseRevoked=>("مجوز این نسخه لغو شده است","لطفاً با پشتیبانی تماس بگیرید."),PaidActivationPhase.InvalidLicense=>("مجوز دریافتی معتبر نبود","نسخه فعال نشد. لطفاً با پشتیبانی تماس بگیرید."),PaidActivationPhase.Paused=>("انتظار متوقف شد","برای ادامه، «بررسی دوباره» را انتخاب کنید."),_=>("در حال بررسی مجوز خرید…","وضعیت خرید شما به‌صورت امن از سرور بررسی می‌شود."),};
// This relies on enum order: every phase declared up to WaitingForPurchase counts as in progress.
// Adding a phase before it changes which phases show the indeterminate bar.
bool indeterminate=phase<=PaidActivationPhase.WaitingForPurchase;bool paused=phase is PaidActivationPhase.NetworkUnavailable or PaidActivationPhase.RateLimited or PaidActivationPhase.Cancelled or PaidActivationPhase.Paused;bool failure=!_entering&&!indeterminate&&!paused&&phase!=PaidActivationPhase.Activated;
// The connected note shows only after ConnectAsync succeeded during this visit. Fixed values are
// 100 for activated, 75 for retrieving and 40 otherwise. The bar animates only when system
// animations are on; otherwise it stays at its fixed value.
ActivationConnectedText.Visibility=_connectedThisVisit&&!_entering?Visibility.Visible:Visibility.Collapsed;ActivationProgress.Visibility=failure||paused?Visibility.Collapsed:Visibility.Visible;ActivationProgress.IsIndeterminate=indeterminate&&SystemParameters.ClientAreaAnimation;ActivationProgress.Value=phase==PaidActivationPhase.Activated?100:phase==PaidActivationPhase.RetrievingLicense?75:40;
// Failure phases get the dark red panel tint and heading, others the gold tint and
// LeatherDarkBrush.
ActivationProgressPanel.Background=new SolidColorBrush(failure?Color.FromArgb(0x18,0x8B,0,0):Color.FromArgb(0x26,0xC9,0xA4,0x5C));ActivationPhaseText.Foreground=failure?new SolidColorBrush(Color.FromRgb(0x8B,0,0)):(Brush)FindResource("LeatherDarkBrush");
// Check-now is hidden during a running wait, which already polls, and disabled while a check or
// retrieval is underway. The close button appears only for a failure outside a running wait. Text
// and the live-region event change only when the wording changes, so screen readers are not
// re-notified on every coordinator tick.
ActivationActions.Visibility=_entering?Visibility.Collapsed:Visibility.Visible;WaitPurchaseButton.Visibility=!_standalone&&(indeterminate||paused)&&_storeDestinations.ForProduct(_access.Sku)is not null?Visibility.Visible:Visibility.Collapsed;CheckNowButton.Visibility=failure||waiting?Visibility.Collapsed:Visibility.Visible;CheckNowButton.IsEnabled=phase is not(PaidActivationPhase.Checking or PaidActivationPhase.RetrievingLicense);CancelWaitButton.Visibility=failure?Visibility.Collapsed:Visibility.Visible;CloseActivationStatusButton.Visibility=!waiting&&failure?Visibility.Visible:Visibility.Collapsed;if(ActivationPhaseText.Text!=phaseText||ActivationDetailText.Text!=detail){ActivationPhaseText.Text=phaseText;ActivationDetailText.Text=detail;System.Windows.Automation.AutomationProperties.SetHelpText(ActivationProgressPanel,detail);(System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(ActivationPhaseText)??System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(ActivationPhaseText))?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);}}
/// <summary>Redeems the manual code while its dialog is open.</summary>
private async void Redeem_Click(object sender,RoutedEventArgs e){if(_dialog==DialogKind.ManualCode)await ActivateAsync(true);}
/// <summary>Connects the account, refreshes the trial status, or starts a trial depending on the current state.</summary>
private async void Trial_Click(object sender,RoutedEventArgs e){if(_busy||_visible is null||_dialog!=DialogKind.None)return;if(NeedsAccount){await ConnectAsync(TrialButton);return;}if(_access.State!=DesktopAccessState.TrialAvailable){await RefreshTrialAsync();return;}SetBusy(true);
    // Reached only with a trial available; any other state just refreshes, which is why
    // UpdateTrialButton also enables the button when the connection failed. A failed start redraws
    // from whatever state the access controller now reports.
    try{await _access.StartTrialAsync(_visible.Token);if(_visible is not null)TrialStarted?.Invoke(this,EventArgs.Empty);}catch(OperationCanceledException){}catch{if(_visible is not null)RenderState();}finally{SetBusy(false);}}
/// <summary>Hides the back button.</summary>
public void HideBack()=>BackButton.Visibility=Visibility.Collapsed;
/// <summary>Raises Cancelled when no dialog is open and the page is not entering.</summary>
private void Cancel_Click(object sender,RoutedEventArgs e){if(_dialog==DialogKind.None&&!_entering)Cancelled?.Invoke(this,EventArgs.Empty);}
/// <summary>
/// Exit shuts down the whole application; Minimize acts on the hosting window only if the page is
/// attached to one.
/// </summary>
private void Exit_Click(object sender,RoutedEventArgs e)=>Application.Current.Shutdown();private void Minimize_Click(object sender,RoutedEventArgs e){var window=Window.GetWindow(this);if(window is not null)window.WindowState=WindowState.Minimized;}
}
