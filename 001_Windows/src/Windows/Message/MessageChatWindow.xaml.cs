using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Lanrenor;
using BelvoVex;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows.Message;

/// <summary>
/// 카운터 -> 회원 1:1 채팅창이다.
/// </summary>
public partial class MessageChatWindow : Window, ILocalizable
{
    ////////////////
    // 필드

    /// <summary>
    /// 대화 중인 회원의 계정 _id 이다.
    /// </summary>
    private readonly string _accountId;

    /// <summary>
    /// 표시 중인 메시지 목록(시간순)이다.
    /// </summary>
    private readonly List<BelvoVex.Models.Message> _messages = new();

    /// <summary>
    /// 로드한 메시지 _id 집합이다(중복 추가 방지용).
    /// </summary>
    private readonly HashSet<string> _messageIds = new(StringComparer.Ordinal);

    /// <summary>
    /// 카운터 계정 _id -> 닉네임 매핑이다(말풍선 표시용).
    /// </summary>
    private Dictionary<string, string> _counterNames = new(StringComparer.Ordinal);

    /// <summary>
    /// 회원 이름이다.
    /// </summary>
    private string _memberName = "";

    /// <summary>
    /// 메시지마다의 번역 상태다. 같은 말풍선을 다시 누르면 처음부터 보여 주려고 남겨 둔다.
    /// </summary>
    private readonly Dictionary<string, TranslationState> _translations = new(StringComparer.Ordinal);

    ////////////////
    // 생성자

    /////
    public MessageChatWindow(string accountId)
    {
        InitializeComponent();

        _accountId = accountId;

        // 한 번에 보낼 수 있는 글자 수(500)를 넘지 못하게 막는다.
        txtInput.MaxLength = 500;
    }

    ////////////////
    // 이벤트 핸들러

    /////
    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribe before the first load so changes that arrive while loading still cause a
        // reload.
        MessageCache.changed += onCacheChanged;

        updateHeader();
        // Names are resolved before the first reload so the first render already shows sender
        // names.
        await loadNamesAsync();
        updateHeader(); // 회원 이름이 들어온 뒤 헤더를 다시 쓴다.
        await reloadAsync();
        await markReadAsync();

        txtInput.Focus();
    }

    /////
    private void onClosed(object sender, EventArgs e)
    {
        // The window has subscribed to the cache event. Without removing the handler, a closed
        // window would keep reloading when the cache changes.
        MessageCache.changed -= onCacheChanged;
        MessageChatRegistry.forget(_accountId, this);
    }

    /////
    protected override async void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        // Activation can come before onLoaded has finished its first load. Marking messages read
        // on that path is left to onLoaded.
        if (IsLoaded == false)
        {
            return;
        }

        // 다른 창에 가려졌다가 다시 앞에 오면 그동안 들어온 회원 메시지를 읽음으로 둔다.
        await markReadAsync();
    }

    /////
    private void onCacheChanged(string? accountId)
    {
        // A null id means the change is not tied to one member, so every open chat reloads.
        if (accountId != null && !string.Equals(accountId, _accountId, StringComparison.Ordinal))
        {
            return;
        }

        // The cache event is handled on the window's dispatcher so the reload and the control
        // updates run on the UI thread.
        Dispatcher.BeginInvoke(async () =>
        {
            await reloadAsync();

            // 창을 보고 있는 동안 들어온 회원 메시지는 그대로 읽음으로 맞춘다.
            if (IsActive)
            {
                await markReadAsync();
            }
        });
    }

    /////
    private void updateHeader()
    {
        var profile = SessionCache.getByAccountId(_accountId);

        // 활성 세션이 있으면 현재 앉은 좌석을, 없으면 마지막으로 앉았던 좌석을 쓴다.
        if (profile != null)
        {
            lblSeat.Text = profile.getSeatLabel();
            lblSeat.Foreground = new SolidColorBrush(Color.FromRgb(46, 107, 208)); // #2E6BD0
        }
        else
        {
            var thread = MessageCache.getByAccountId(_accountId);
            var lastSeat = thread?.getSeatLabel() ?? "";

            lblSeat.Text = (lastSeat.Length == 0) ? L.i["Message_SeatOffline"] : L.i.f("Message_SeatLastFormat", lastSeat);
            lblSeat.Foreground = new SolidColorBrush(Color.FromRgb(157, 174, 196)); // #9DAEC4
        }

        lblMember.Text = _memberName;
        Title = (_memberName.Length == 0) ? L.i["Message_Title"] : L.i.f("Message_ChatTitleFormat", _memberName);
    }

    /////
    private async Task loadNamesAsync()
    {
        // Without the database the names stay empty.
        if (Global.isDbReady == false)
        {
            return;
        }

        // 회원 자신의 이름을 구한다.
        try
        {
            var member = await wCollectionBase2<ClientAccount>.getById(_accountId);
            _memberName = member?.getDisplayName() ?? "";
        }
        catch (Exception e)
        {
            // On failure the name stays empty, and the header falls back to the generic title.
            wLogger.log(e, "[Message] Failed to resolve the member name. (accountId=" + _accountId + ")");
        }

        // 카운터 이름은 카운터가 보낸 메시지에서 보이는데, 전체 계정을 받아 닉네임만 매핑해 둔다.
        try
        {
            var accounts = await wCollectionBase2<Account>.getList(null, null, null, 0, 0);
            // A duplicate _id makes ToDictionary throw. That is logged, and the previous map stays
            // in use.
            _counterNames = accounts
                .Where(i => string.IsNullOrEmpty(i._id) == false)
                .ToDictionary(i => i._id!, i => i.getDisplayName(), StringComparer.Ordinal);
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Message] Failed to resolve counter account names.");
        }
    }

    /////
    private void render()
    {
        var items = new List<MessageBubbleItem>(_messages.Count);
        DateTime lastDate = DateTime.MinValue;

        foreach (var msg in _messages)
        {
            var localTime = msg.sentAtUtc.ToLocalTime();
            var fromCounter = (msg.isFromMember() == false);

            // 새로운 날짜 구간을 만나면 상단에 날짜 구분선을 낸다.
            bool hasDateDivider = (localTime.Date != lastDate);
            // lastDate starts at DateTime.MinValue, so the first message always gets a divider.
            // Example: messages at 23:50 and then 00:10 local time get a second divider at 00:10.
            lastDate = localTime.Date;

            var messageId = msg._id ?? "";

            // 번역 중이거나 번역을 보여 주는 말풍선은 그 값으로, 아니면 원래 글로 그린다.
            _translations.TryGetValue(messageId, out var translation);
            // A pending or failed state has no result, so the original text is shown.
            bool showingTranslation = (translation != null && translation.isShowing && translation.result != null);

            var (translateText, translateTag, canTranslate) = describeTranslate(translation);

            items.Add(new MessageBubbleItem
            {
                text = showingTranslation ? translation!.result : msg.text,
                isFromCounter = fromCounter,
                nameText = fromCounter ? resolveCounterName(msg._counterAccountId) : _memberName,
                timeText = localTime.ToString("HH:mm"),
                hasDateDivider = hasDateDivider,
                dateDividerText = formatDivider(localTime),
                messageId = messageId,
                originalText = msg.text,
                translateText = translateText,
                translateTag = translateTag,
                canTranslate = canTranslate,
            });
        }

        // 대화 맨 끝에 있을 때만 새 메시지가 오면 자동으로 따라간다(위로 올려 두고 읽는 중이면 빼앗지 않는다).
        var oldExtent = scrollChat.ExtentHeight;
        var oldOffset = scrollChat.VerticalOffset;

        // Counts as "at the bottom" within 40 px of the end. Example: extent 1000, viewport 400
        // and offset 565 is at least 560, so it follows new messages. An extent of 0 means nothing
        // was laid out yet, so the first render always goes to the bottom.
        bool atBottom = (oldExtent <= 0) || (oldOffset >= oldExtent - scrollChat.ViewportHeight - 40);

        // 말풍선을 새로 그리면 그 안에 있던 키보드 포커스가 풀릴 수 있다. 그러면 바로 다음에 입력하는
        // 키가 입력창이 아닌 다른 곳으로 가서 날아갈 수도 있다. 그려 넣기 전 말풍선 목록이 포커스를 쥐고 있었
        // 으면 입력창으로 돌려준다.
        bool hadInputFocus = listBubbles.IsKeyboardFocusWithin;

        // A new list is assigned on every render, so the bubble controls are rebuilt from scratch.
        listBubbles.ItemsSource = items;

        lblEmpty.Visibility = (items.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
        btnLoadMore.Visibility = (_hasMore) ? Visibility.Visible : Visibility.Collapsed;
        lblBeginning.Visibility = (_hasMore == false && items.Count > 0) ? Visibility.Visible : Visibility.Collapsed;

        if (hadInputFocus)
        {
            txtInput.Focus();
        }

        // 레이아웃이 다시 잡혀 ExtentHeight가 갱신된 다음에 스크롤을 옮겨야 한다.
        scrollChat.UpdateLayout();

        if (_isPrepending)
        {
            // 이전 메시지를 위쪽에 붙였다면, 보이던 곳이 화면 밖으로 밀리지 않도록 늘어난 만큼 내린다.
            _isPrepending = false;
            // Older messages were added above the visible ones, so shift by the height they added.
            // Example: offset 0 and extent 1000 growing to 1600 scrolls to 600, which keeps the
            // same bubble at the top.
            scrollChat.ScrollToVerticalOffset(oldOffset + (scrollChat.ExtentHeight - oldExtent));
        }
        else if (atBottom)
        {
            scrollChat.ScrollToBottom();
        }
        else
        {
            scrollChat.ScrollToVerticalOffset(oldOffset);
        }
    }

    /////
    private string resolveCounterName(string? counterAccountId)
    {
        if (string.IsNullOrEmpty(counterAccountId))
        {
            return L.i["Message_SenderCounter"];
        }

        // Falls back to the raw account id when no nickname is known.
        return (_counterNames.TryGetValue(counterAccountId, out var name) && name.Length > 0) ? name : counterAccountId;
    }

    /////
    private static string formatDivider(DateTime local)
    {
        // "Today" and "Yesterday" are relative to the clock at render time. Labels change only
        // when the list is rendered again.
        var today = DateTime.Now.Date;

        if (local.Date == today)
        {
            return L.i["Period_Today"];
        }

        if (local.Date == today.AddDays(-1))
        {
            return L.i["Message_Yesterday"];
        }

        return L.i.f("Message_DateDividerFormat", local);
    }

    /////
    private void onBubblesRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // 포커스가 생길 때 그 요소가 보이게 하려고 ScrollViewer가 위아래를 흔드는 것을 막는다.
        e.Handled = true;
    }

    /////
    private void onBubbleContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // 우클릭 때 누른 위치와 상관없이 항상 말풍선 전체 글을 복사하게 한다.
        if (textBox.IsSelectionActive && textBox.SelectionLength > 0)
        {
            // A non-empty active selection is kept, so the menu copies only that part.
            return;
        }

        textBox.Focus();
        textBox.SelectAll();
    }

    /////
    private void onBubbleCopyClick(object sender, RoutedEventArgs e)
    {
        // "복사" 메뉴 항목에서 메뉴(ContextMenu)를 거슬러 올라가 메뉴를 펼친 텍스트 상자를 찾는다.
        if (sender is MenuItem { Parent: ContextMenu menu } &&
            menu.PlacementTarget is TextBox textBox)
        {
            try
            {
                // Clipboard access can throw. The error is logged and does not escape the click
                // handler.
                textBox.Copy();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Message] Failed to copy a message to the clipboard.");
            }
        }
    }

    /////
    private sealed class TranslationState
    {
        public string? result;
        public bool isPending;
        public bool isFailed;
        public bool isShowing;
        public bool isSame;
    }

    /////
    private async void onTranslateClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: MessageBubbleItem item } || item.messageId.Length == 0)
        {
            return;
        }

        // 이미 번역한 말풍선이면 번역과 원문 사이를 오간다.
        if (_translations.TryGetValue(item.messageId, out var cached))
        {
            if (cached.isPending)
            {
                return;
            }

            if (cached.result != null)
            {
                if (cached.isSame)
                {
                    return;
                }

                // Toggles between the translation and the original without another request.
                cached.isShowing = (cached.isShowing == false);
                render();
                return;
            }
        }

        // The pending state is stored and drawn first, so the button is disabled and repeated
        // clicks return early above.
        var state = new TranslationState { isPending = true };
        _translations[item.messageId] = state;
        render();

        // The target follows the current UI language.
        var result = await MessageTranslator.translateAsync(item.originalText, MessageTranslator.toTarget(L.i.code));

        state.isPending = false;

        if (result == null)
        {
            // A failed state has no result. The next click replaces it and sends a new request.
            state.isFailed = true;
        }
        else
        {
            state.result = result;
            state.isSame = MessageTranslator.isSame(item.originalText, result);
            // A translation equal to the original is never shown, and its button stays disabled.
            state.isShowing = (state.isSame == false);
        }

        render();
    }

    /////
    private static (string text, string? tag, bool enabled) describeTranslate(TranslationState? state)
    {
        if (state == null)
        {
            return (L.i["Message_ChatTranslate"], null, true);
        }

        if (state.isPending)
        {
            return (L.i["Message_ChatTranslating"], null, false);
        }

        if (state.isFailed)
        {
            return (L.i["Message_ChatTranslateFailed"], "failed", true);
        }

        if (state.isSame)
        {
            return (L.i["Message_ChatTranslateSame"], null, false);
        }

        return (L.i[state.isShowing ? "Message_ChatTranslateOriginal" : "Message_ChatTranslate"], null, true);
    }

    /////
    private bool _isLoading;
    private bool _isPrepending;
    private bool _isLoadingMore;

    /////
    private bool _hasMore;

    /////
    private async Task reloadAsync()
    {
        // A call made while another load is running is dropped, not queued.
        if (_isLoading)
        {
            return;
        }

        _isLoading = true;

        try
        {
            // 가장 최근 한 쪽을 받는다.
            var (list, hasMore) = await MessageService.getPageAsync(_accountId, null);

            // 처음 여는 중일 때만 이전 쪽이 더 있는지를 기록한다.
            if (_messages.Count == 0)
            {
                // Only the first page sets this. Later reloads fetch the newest page again and
                // would otherwise overwrite what the load-more button has learned about older
                // pages.
                _hasMore = hasMore;
            }

            merge(list);
            render();
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Message] Failed to load the conversation. (accountId=" + _accountId + ")");
        }
        finally
        {
            _isLoading = false;
        }
    }

    /////
    private async void onLoadMoreClick(object sender, RoutedEventArgs e)
    {
        // The oldest loaded message is the paging cursor, so there must be at least one.
        if (_isLoadingMore || _messages.Count == 0)
        {
            return;
        }

        _isLoadingMore = true;
        btnLoadMore.IsEnabled = false;

        try
        {
            // 가장 오래된 메시지보다 이전 한 쪽을 받아 표시 목록 앞에 끼운다.
            var before = _messages[0].sentAtUtc;

            var (list, hasMore) = await MessageService.getPageAsync(_accountId, before);

            _hasMore = hasMore;
            merge(list);

            _isPrepending = true;
            render();
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Message] Failed to load older messages. (accountId=" + _accountId + ")");
        }
        finally
        {
            btnLoadMore.IsEnabled = true;
            _isLoadingMore = false;
        }
    }

    /////
    private void merge(List<BelvoVex.Models.Message> list)
    {
        var appended = false;

        foreach (var msg in list)
        {
            // Messages without an _id cannot be deduplicated and are skipped.
            if (string.IsNullOrEmpty(msg._id))
            {
                continue;
            }

            if (_messageIds.Add(msg._id))
            {
                _messages.Add(msg);
                appended = true;
            }
        }

        // 이전으로 더 불러온 메시지는 기존 목록 앞에 끼어 든다. 새 메시지가 생겨도 순서를 맞춘다.
        if (appended)
        {
            // Merged pages can arrive in any order, so the list is re-sorted by send time.
            // List.Sort is not stable, so messages with equal sentAtUtc have no fixed relative
            // order.
            _messages.Sort((a, b) => a.sentAtUtc.CompareTo(b.sentAtUtc));
        }
    }

    /////
    private async Task markReadAsync()
    {
        var thread = MessageCache.getByAccountId(_accountId);

        // Uses the cached unread count, so no request is made when nothing is unread.
        if (thread == null || thread.counterUnread <= 0)
        {
            return;
        }

        await MessageService.markReadByCounterAsync(_accountId);
    }

    /////
    public void applyLanguage()
    {
        // Stored translations target the previous language, so they are discarded.
        _translations.Clear();
        updateHeader();
        render();
    }

    ////////////////
    // 입력/키 처리

    /////
    private void onPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Esc로 닫는다. 포커스가 입력창이어도 새지 않도록 여기서 잡는다.
        if (e.Key == Key.Escape)
        {
            // This is a window-level preview handler, so Esc closes the window before the focused
            // input box sees it.
            e.Handled = true;
            Close();
        }
    }

    /////
    private void onInputPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // 엔터는 입력창에서 줄을 바꾸지 않고 보낸다. 한글 입력기가 조합 중일 때는 키가 Key.ImeProcessed로
        // 올라오니, 진짜 키를 ImeProcessedKey로 다시 받아 엔터인지 확인한다.
        bool isImeProcessed = (e.Key == Key.ImeProcessed);
        Key key = isImeProcessed ? e.ImeProcessedKey : e.Key;

        if (key != Key.Enter)
        {
            return;
        }

        // Under the IME the key is left unhandled so the IME can finish composing.
        if (isImeProcessed == false)
        {
            e.Handled = true; // 일반 모드에서는 입력창에 줄이 바뀌지 않도록 막는다.
        }

        // 엔터는 한글 글자를 마무리 짓기 전에 먼저 들어오기도 한다. 그러면 보내는 글에서 글자가 하나 빠지니,
        // 한글 글자가 모두 들어온 뒤로 미뤄 보낸다.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, send);
    }

    /////
    private void onSendClick(object sender, RoutedEventArgs e)
    {
        send();
    }

    ////////////////
    // 보내기

    /////
    private bool _isSending;

    /////
    private async void send()
    {
        if (_isSending)
        {
            return;
        }

        // Whitespace-only input sends nothing.
        var text = txtInput.Text.Trim();

        if (text.Length == 0)
        {
            return;
        }

        if (Global.isDbReady == false)
        {
            Alert.info(this, L.i["Common_DbNotReadyShort"], L.i["Message_Title"]);
            return;
        }

        _isSending = true;
        btnSend.IsEnabled = false;

        try
        {
            // 카운터 쪽 메시지로 보낸다.
            var result = await MessageService.sendFromCounterAsync(_accountId, text);

            if (result != MessageResult.Ok)
            {
                // 500 is the format argument for the too-long message and matches
                // txtInput.MaxLength.
                Alert.info(this, L.i.f(describeKey(result), 500), L.i["Message_Title"]);
                // The input text is kept so it can be edited and sent again.
                return;
            }

            txtInput.Clear();

            // 보낸 메시지가 곧바로 보이도록 다시 불러온다.
            await reloadAsync();
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Message] Failed to send a counter message. (accountId=" + _accountId + ")");
            Alert.info(this, L.i["Message_SendFailed"], L.i["Message_Title"]);
        }
        finally
        {
            btnSend.IsEnabled = true;
            _isSending = false;
            // Focus returns here because the send button was disabled during the request.
            txtInput.Focus();
        }
    }

    /////
    private static string describeKey(MessageResult result)
    {
        return result switch
        {
            MessageResult.EmptyText => "Message_ErrorEmptyText",
            MessageResult.TooLong => "Message_ErrorTooLongFormat",
            MessageResult.InvalidRequest => "Message_ErrorNoTarget",
            _ => "Message_SendFailed",
        };
    }
}
