/*
 * Shows one seat's hardware in two independent parts: a report fetched once by client id and laid
 * out as titled card sections, and a live panel refreshed every second from shared per-client
 * state. onLoaded draws the live panel and starts the timer before it awaits the report, so live
 * values appear while the report is still loading. Each tick renews a request deadline on the
 * client's ClientLive entry. It then shows an offline message, a waiting message, or rows built
 * from the latest live data. Live rows are rebuilt only when their ordered keys change and are
 * otherwise updated in place; closing the window stops the timer and zeroes the deadline.
 */
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using norveRio;

namespace BelvoVex.Windows
{
    /// <summary>
    /// 자리 하드웨어 정보 창 — 다른 PC(클라이언트)가 보고해 둔 부품 정보를 표시한다.
    /// 창이 열려 있는 동안에는 ClientLive.hardwareLive로 들어오는
    /// 실시간 상태(온도·부하·사용률·속도)를 1초 주기로 폴링해 갱신한다.
    /// </summary>
    public partial class SeatHardwareWindow : Window
    {
        /// <summary>
        /// A null or empty id makes tickLive return at once and skips the report query, so the
        /// window shows only the empty-report text.
        /// </summary>
        readonly string _clientId;

        /// <summary>
        /// Created during construction on the UI thread, so Tick runs on that dispatcher and
        /// tickLive can touch controls directly. It is started in onLoaded and stopped in onClosed.
        /// </summary>
        readonly DispatcherTimer _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(_liveIntervalMs) };

        /// <summary>실시간 항목 행 — 인덱스 순서대로 한 번만 만들어 두고 값만 다시 그린다.</summary>
        readonly List<LiveRowView> _liveRows = new List<LiveRowView>();

        /// <summary>현재 만든 실시간 항목의 키 — 바뀌면(부품 구성 변경) 다시 만든다.</summary>
        List<string> _liveKeys;

        #region Live UI

        /// <summary>
        /// Keeps references to one live row's controls so later ticks can rewrite them without
        /// rebuilding the tree. fill, rest and fillBorder stay null for rows built without a bar.
        /// </summary>
        class LiveRowView
        {
            public Grid root;
            public TextBlock label;
            public TextBlock value;
            public ColumnDefinition fill;
            public ColumnDefinition rest;
            public Border fillBorder;

            /// <summary>
            /// Text, tooltip and warning colour and weight are written on every call. The bar part
            /// is skipped when the row has no bar or the line has no ratio. Every line built here
            /// passes a null tooltip, so the tooltip falls back to the label.
            /// </summary>
            public void update(LiveLine line)
            {
                label.Text = line.label;
                label.ToolTip = line.tooltip ?? line.label;

                value.Text = line.text;
                value.Foreground = line.isWarn ? _textWarn : _textNormal;
                value.FontWeight = line.isWarn ? FontWeights.SemiBold : FontWeights.Normal;

                if (fill == null || rest == null || fillBorder == null || line.ratio == null)
                {
                    return;
                }

                // Clamping keeps both star widths non-negative: a load of 130 gives 1.3, which is
                // clamped to 1. Without this, rest would get -0.3, which GridLength rejects.
                double ratio = Math.Clamp(line.ratio.Value, 0.0, 1.0);
                // The two star columns split the bar by ratio: 0.25 gives fill 0.25* and rest
                // 0.75*, so the fill border covers a quarter of the track.
                fill.Width = new GridLength(ratio, GridUnitType.Star);
                rest.Width = new GridLength(1.0 - ratio, GridUnitType.Star);
                fillBorder.Background = line.isBarWarn ? _barFillWarn : _barFill;
            }
        }

        // 사용률 바 색상
        static readonly Brush _barTrack = freeze(0xE6, 0xEC, 0xF5);
        /// <summary>
        /// The warning fill is chosen per line by isBarWarn, independently of the text warning
        /// colour.
        /// </summary>
        static readonly Brush _barFill = freeze(0x9D, 0xBC, 0xF0);
        static readonly Brush _barFillWarn = freeze(0xF0, 0xA3, 0xA3);

        static readonly Brush _textNormal = freeze(0x1C, 0x2B, 0x4A);
        static readonly Brush _textWarn = freeze(0xC0, 0x39, 0x2B);

        /// <summary>
        /// A frozen brush cannot be changed, which is what lets these static instances be shared by
        /// every window instance.
        /// </summary>
        static Brush freeze(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        #endregion

        #region Init

        /// <summary>
        /// Only wires events. No data is read until Loaded, and seatLabel is shown as given.
        /// </summary>
        public SeatHardwareWindow(string clientId, string seatLabel)
        {
            InitializeComponent();

            _clientId = clientId;
            lblSeat.Text = seatLabel;

            _liveTimer.Tick += (_, _1) => tickLive();

            Loaded += onLoaded;
            Closed += onClosed;
        }

        /// <summary>
        /// This is an async void event handler, so the report fetch's failures are caught here
        /// rather than passed to a caller. If the database is not ready, the window closes before
        /// the timer starts, so no deadline is ever set.
        /// </summary>
        async void onLoaded(object sender, RoutedEventArgs e)
        {
            if (!Global.isDbReady)
            {
                Alert.info(this, L.i["Common_DbNotReady"], L.i["SeatHw_Title"]);
                Close();
                return;
            }

            // 보고서를 받기 전에 실시간 값부터 그린다 — 둘은 별도 폴링이다.
            tickLive();
            // The timer starts before the await, so the live panel keeps updating while the report
            // loads.
            _liveTimer.Start();

            ClientHardware report;
            ClientHardwareInfo info;

            try
            {
                // An empty id yields a null report without any query and ends at the empty text
                // below.
                report = string.IsNullOrEmpty(_clientId)
                    ? null
                    : await wCollectionBase2<ClientHardware>.getById(_clientId);
            }
            catch (Exception ex)
            {
                // On failure the error is logged, an alert is shown and the window closes. Closing
                // runs onClosed, which stops the timer that was already started.
                wLogger.log(ex, $"[Hardware] Failed to load a seat hardware report. (clientId={_clientId})");
                Alert.info(this, L.i["SeatHw_LoadFailed"], L.i["SeatHw_Title"]);
                Close();
                return;
            }

            // A report whose info is null is handled the same way as a missing report: it shows
            // the empty text and no sections are built.
            info = report?.getInfo();

            if (report == null || info == null)
            {
                lblReported.Text = L.i["SeatHw_Empty"];
                return;
            }

            string reported = L.i.f("SeatHw_ReportedFormat", formatTime(report.reportedAt));
            // The change time is appended only when it differs from the report time; when the two
            // are equal, only the report line is shown.
            lblReported.Text = report.changedAt == report.reportedAt
                ? reported
                : $"{reported} · {L.i.f("SeatHw_ChangedFormat", formatTime(report.changedAt))}";

            // The label is cleared rather than hidden when the info has no PawnIO value.
            lblPawnIo.Text = string.IsNullOrEmpty(info.pawnIo) ? "" : $"PawnIO: {info.pawnIo}";

            build(info);
        }

        // 정보 창을 닫으면 실시간 요청 신호를 끈다.
        void onClosed(object sender, EventArgs e)
        {
            // Stopping first ensures no later tick renews the deadline after it is cleared below.
            _liveTimer.Stop();

            if (!string.IsNullOrEmpty(_clientId))
            {
                // Zeroing withdraws the request at once, instead of leaving the last deadline set
                // by tickLive (up to 3000 ms ahead) in the future.
                ClientLive.get(_clientId).hardwareLiveWantedUntil = 0;
            }
        }

        void onCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region Live

        /// <summary>
        /// Called once from onLoaded and then on every tick. The deadline is renewed before the
        /// freshness checks, so the request keeps going out even while the seat looks offline. With
        /// now=10000 the deadline becomes 13000, and the next tick near 11000 moves it to 14000.
        /// </summary>
        void tickLive()
        {
            if (string.IsNullOrEmpty(_clientId))
            {
                return;
            }

            long now = wCommon.getTimerMsLong();

            // 요청 신호는 이 클라이언트 한 대에만 보낸다.
            ClientLive live = ClientLive.get(_clientId);
            live.hardwareLiveWantedUntil = now + _liveWantMs;

            // A lastLiveTime of 0 means nothing has been heard yet. Otherwise the seat counts as
            // offline when it is more than 5000 ms old: now 20000 with last 14500 gives 5500, so
            // offline.
            if (live.lastLiveTime == 0 || now - live.lastLiveTime > _offlineMs)
            {
                showLiveMessage(L.i["SeatHw_LiveOffline"]);
                return;
            }

            Lanrenor.ClientHardwareLive data = live.hardwareLive;

            // The seat is reachable but hardware data is missing or more than 3000 ms old, so it
            // shows a waiting text instead of old values. Both ages are measured on the same timer
            // clock.
            if (data == null || now - live.hardwareLiveTime > _staleMs)
            {
                showLiveMessage(L.i["SeatHw_LiveWaiting"]);
                return;
            }

            showLiveLines(buildLiveLines(data));
        }

        /// <summary>내려온 실시간 데이터를 CPU/GPU → 메모리 → 드라이브 → 디스크 → 네트워크 순 항목으로 푼다.</summary>
        List<LiveLine> buildLiveLines(Lanrenor.ClientHardwareLive data)
        {
            // Null lists count as empty. Keys combine the kind with an index (cpu0, gpu1) or the
            // drive name, so showLiveLines can tell when the set of parts changes.
            List<LiveLine> lines = new List<LiveLine>();

            List<Lanrenor.ClientHardwareLiveChip> cpus = data.cpus ?? new List<Lanrenor.ClientHardwareLiveChip>();

            for (int i = 0; i < cpus.Count; i++)
            {
                Lanrenor.ClientHardwareLiveChip chip = cpus[i];

                // Load is a percentage, so 45 gives a bar ratio of 0.45 and the text "45%" joined
                // with the temperature. The text warns when the current or max temperature is 90
                // °C or more.
                lines.Add(new LiveLine($"cpu{i}", chip.name ?? "CPU", null, chip.load / 100.0,
                    HardwareFormat.join(" · ", $"{chip.load}%", formatTemperature(chip)),
                    isWarn: chip.temperature >= _cpuHotC || chip.maxTemperature >= _cpuHotC));
            }

            List<Lanrenor.ClientHardwareLiveChip> gpus = data.gpus ?? new List<Lanrenor.ClientHardwareLiveChip>();

            for (int i = 0; i < gpus.Count; i++)
            {
                Lanrenor.ClientHardwareLiveChip gpu = gpus[i];

                // VRAM is shown only when a total is known. The used amount falls back to "0 MB"
                // when its formatter returns null.
                string vram = gpu.memoryTotalBytes > 0
                    ? "VRAM " + (HardwareFormat.formatBinarySize(gpu.memoryUsedBytes) ?? "0 MB")
                      + " / " + HardwareFormat.formatBinarySize(gpu.memoryTotalBytes)
                    : null;

                // GPUs use a lower warning threshold, 85 °C, than CPUs.
                lines.Add(new LiveLine($"gpu{i}", gpu.name ?? "GPU", null, gpu.load / 100.0,
                    HardwareFormat.join(" · ", $"{gpu.load}%", formatTemperature(gpu), vram),
                    isWarn: gpu.temperature >= _gpuHotC || gpu.maxTemperature >= _gpuHotC));
            }

            // The total check also prevents division by zero. 12 GiB used of 16 gives 0.75, shown
            // as "(75%)".
            if (data.memoryTotalBytes > 0)
            {
                double memRatio = (double)data.memoryUsedBytes / data.memoryTotalBytes;

                // Only the bar turns to the warning colour, at 0.9 or above. The text keeps its
                // normal colour because isWarn is not set.
                lines.Add(new LiveLine("memory", L.i["SeatHw_SectionMemory"], null, memRatio,
                    $"{HardwareFormat.formatBinarySize(data.memoryUsedBytes) ?? "0 MB"} / "
                    + $"{HardwareFormat.formatBinarySize(data.memoryTotalBytes)} ({(int)Math.Round(memRatio * 100)}%)",
                    isBarWarn: memRatio >= _memoryFullRatio));
            }

            foreach (Lanrenor.ClientHardwareLiveDrive drive in data.drives ?? new List<Lanrenor.ClientHardwareLiveDrive>())
            {
                // A drive without a positive total has no ratio to show and is skipped entirely,
                // so it gets no key.
                if (drive.totalBytes <= 0)
                {
                    continue;
                }

                double driveRatio = (double)drive.usedBytes / drive.totalBytes;

                // Drives use the decimal size formatter and a GB fallback, unlike memory. The bar
                // warns at 0.95 or above. A changed drive name changes the key and so rebuilds all
                // rows.
                lines.Add(new LiveLine("drive:" + drive.name, drive.name ?? "", null, driveRatio,
                    $"{HardwareFormat.formatDecimalSize(drive.usedBytes) ?? "0 GB"} / "
                    + $"{HardwareFormat.formatDecimalSize(drive.totalBytes)}",
                    isBarWarn: driveRatio >= _driveFullRatio));
            }

            List<Lanrenor.ClientHardwareLiveDisk> disks = data.disks ?? new List<Lanrenor.ClientHardwareLiveDisk>();

            for (int i = 0; i < disks.Count; i++)
            {
                Lanrenor.ClientHardwareLiveDisk disk = disks[i];

                // Disks have no ratio, so their rows get no bar. The temperature part is omitted
                // when the reading is zero or below.
                lines.Add(new LiveLine($"disk{i}", disk.name ?? "", null, null,
                    HardwareFormat.join(" · ",
                        disk.temperature > 0 ? $"{disk.temperature}°C" : null,
                        L.i.f("SeatHw_LiveDiskFormat", formatRate(disk.readBytesPerSec), formatRate(disk.writeBytesPerSec)))));
            }

            List<Lanrenor.ClientHardwareLiveNic> nics = data.nics ?? new List<Lanrenor.ClientHardwareLiveNic>();

            for (int i = 0; i < nics.Count; i++)
            {
                Lanrenor.ClientHardwareLiveNic nic = nics[i];

                // NIC rows have no bar and show the receive rate first, then the send rate.
                lines.Add(new LiveLine($"nic{i}", nic.name ?? "", null, null,
                    L.i.f("SeatHw_LiveNicFormat", formatRate(nic.recvBytesPerSec), formatRate(nic.sendBytesPerSec))));
            }

            return lines;
        }

        void showLiveMessage(string message)
        {
            // Clearing the keys together with the rows forces the next showLiveLines call to
            // rebuild, rather than update controls that are no longer in the panel.
            _liveKeys = null;
            _liveRows.Clear();

            panelLive.Children.Clear();
            panelLive.Children.Add(new TextBlock
            {
                Text = message,
                Style = (Style)FindResource("HwDetailStyle"),
                Margin = new Thickness(0)
            });
        }

        void showLiveLines(List<LiveLine> lines)
        {
            List<string> keys = lines.Select(i => i.key).ToList();

            // 항목 집합(키 순서·종류)이 바뀌면 행을 통째로 다시 만들고,
            // 그렇지 않으면 값·막대만 바꿔 깜빡이지 않게 갱신한다.
            if (_liveKeys == null || !_liveKeys.SequenceEqual(keys))
            {
                _liveKeys = keys;
                _liveRows.Clear();
                panelLive.Children.Clear();

                for (int i = 0; i < lines.Count; i++)
                {
                    // Whether a line has a ratio is fixed by its kind, so a matching key sequence
                    // also means every existing row still has the right bar layout.
                    LiveRowView row = createLiveRow(lines[i].ratio != null);

                    if (i > 0)
                    {
                        // Every row after the first gets 6 px of space above it.
                        row.root.Margin = new Thickness(0, 6, 0, 0);
                    }

                    _liveRows.Add(row);
                    panelLive.Children.Add(row.root);
                }
            }

            for (int i = 0; i < lines.Count; i++)
            {
                // Index access is safe because _liveRows was built from the same key list, so its
                // count equals lines.Count.
                _liveRows[i].update(lines[i]);
            }
        }

        /// <summary>이름(왼쪽)·값(오른쪽)·바(있으면 왼쪽에서부터 채워지는 막대) 한 행.</summary>
        LiveRowView createLiveRow(bool hasBar)
        {
            Grid root = new Grid();
            // The label column is fixed at 160 px; the value or bar takes the remaining width.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TextBlock label = new TextBlock { Style = (Style)FindResource("HwLiveLabelStyle") };
            ToolTipService.SetInitialShowDelay(label, 0);
            ToolTipService.SetShowDuration(label, 20000);
            label.ToolTipOpening += (sender, e) => TextTrim.onToolTipOpening(sender, e);
            root.Children.Add(label);

            TextBlock value = new TextBlock { Style = (Style)FindResource("HwLiveValueStyle") };

            LiveRowView row = new LiveRowView { root = root, label = label, value = value };

            if (!hasBar)
            {
                Grid.SetColumn(value, 1);
                root.Children.Add(value);
                return row;
            }

            // Children are layered in order: track, fill host, then the value text added last so
            // it is drawn on top of the fill.
            Grid barGrid = new Grid { Height = 20 };
            Grid.SetColumn(barGrid, 1);
            barGrid.Children.Add(new Border { Background = _barTrack, CornerRadius = new CornerRadius(3) });

            Grid fillHost = new Grid();
            // Both columns keep their default widths until update sets them from a ratio.
            row.fill = new ColumnDefinition();
            row.rest = new ColumnDefinition();
            fillHost.ColumnDefinitions.Add(row.fill);
            fillHost.ColumnDefinitions.Add(row.rest);

            row.fillBorder = new Border { CornerRadius = new CornerRadius(3) };
            fillHost.Children.Add(row.fillBorder);
            barGrid.Children.Add(fillHost);

            // 값은 바 위에 겹쳐 그리고 오른쪽 정렬한다.
            value.HorizontalAlignment = HorizontalAlignment.Right;
            barGrid.Children.Add(value);

            root.Children.Add(barGrid);

            return row;
        }

        /// <summary>
        /// Returns null when there is no positive reading, the same null passed elsewhere for
        /// absent parts. A positive reading formats current and max together.
        /// </summary>
        static string formatTemperature(Lanrenor.ClientHardwareLiveChip chip)
        {
            if (chip.temperature <= 0)
            {
                return null;
            }

            return L.i.f("SeatHw_LiveTempFormat", chip.temperature, chip.maxTemperature);
        }

        /// <summary>실시간 표시에 그릴 값 한 줄 (이름 / 값 / 사용률 막대).</summary>
        record LiveLine(
            string key,
            string label,
            string tooltip,
            double? ratio,
            string text,
            bool isWarn = false,
            bool isBarWarn = false);

        #endregion

        #region Build

        /// <summary>
        /// Sections are appended in a fixed order, and each one appears even when it is empty.
        /// panelSections is never cleared, so calling this twice would add every section again.
        /// </summary>
        void build(ClientHardwareInfo info)
        {
            string deviceId = L.i["SeatHw_DeviceId"];
            string serial = L.i["SeatHw_Serial"];

            // CPU
            addSection<ClientHardwareCpu>("SeatHw_SectionCpu", null, info.cpus, c => createItem(
                c.name,
                c.cores > 0 ? L.i.f("SeatHw_CoresFormat", c.cores, c.threads) : null,
                (L.i["SeatHw_CpuId"], c.processorId)));

            // 그래픽 카드
            addSection<ClientHardwareGpu>("SeatHw_SectionGpu", null, info.gpus, g => createItem(
                g.name,
                HardwareFormat.join(" · ", HardwareFormat.formatBinarySize(g.memoryBytes),
                    g.driverVersion == null ? null : L.i.f("SeatHw_DriverFormat", g.driverVersion)),
                (deviceId, g.deviceId)));

            // 메모리 — 각 슬롯
            addSection<ClientHardwareMemory>("SeatHw_SectionMemory",
                info.memoryTotalBytes > 0 ? L.i.f("SeatHw_MemoryTotalFormat", HardwareFormat.formatBinarySize(info.memoryTotalBytes)) : null,
                info.memories, m => createItem(
                    HardwareFormat.join(" ", m.manufacturer, m.partNumber) ?? m.slot,
                    HardwareFormat.join(" · ", HardwareFormat.formatBinarySize(m.sizeBytes),
                        m.speedMts > 0 ? $"{m.speedMts} MT/s" : null, m.slot),
                    (serial, m.serial)));

            // 메인보드·BIOS
            ClientHardwareBoard board = info.board;

            // The single board is wrapped in an array so it goes through the same section path. A
            // null board gives a null list and the no-items text. The BIOS line is dropped only
            // when both vendor and version are null.
            addSection<ClientHardwareBoard>("SeatHw_SectionBoard", null,
                board == null ? null : new[] { board },
                b => createItem(
                    HardwareFormat.join(" ", b.manufacturer, b.product),
                    (b.biosVersion == null && b.biosVendor == null) ? null
                        : L.i.f("SeatHw_BiosFormat", HardwareFormat.join(" ", b.biosVendor, b.biosVersion,
                            b.biosDate == null ? null : $"({b.biosDate})")),
                    (serial, b.serial)));

            // 디스크 드라이브
            addSection<ClientHardwareDisk>("SeatHw_SectionDisk", null, info.disks, d => createItem(
                d.model,
                HardwareFormat.join(" · ", HardwareFormat.formatDecimalSize(d.sizeBytes), d.busType, d.mediaType),
                (deviceId, d.deviceId), (serial, d.serial)));

            // 네트워크 카드
            addSection<ClientHardwareNic>("SeatHw_SectionNic", null, info.nics, n => createItem(
                n.name,
                HardwareFormat.join(" · ", n.speedMbps > 0 ? formatSpeed(n.speedMbps) : L.i["SeatHw_NicDisconnected"], n.mac),
                (deviceId, n.deviceId)));

            // 모니터
            addSection<ClientHardwareMonitor>("SeatHw_SectionMonitor", null, info.monitors, m => createItem(
                m.name ?? HardwareFormat.join("", m.manufacturer, m.productCode),
                HardwareFormat.join(" ", m.manufacturer, m.productCode),
                (deviceId, m.deviceId), (serial, m.serial)));

            // 운영체제
            addSection<string>("SeatHw_SectionOs", null, info.os == null ? null : new[] { info.os },
                os => createItem(os, null));
        }

        /// <summary>하드웨어 구성 요소 하나를 하드웨어 유형 이름이 붙은 카드 섹션으로 그린다.</summary>
        void addSection<T>(string titleKey, string summary, IReadOnlyList<T> items, Func<T, FrameworkElement> create)
        {
            // 섹션 제목 (카드 바깥)
            panelSections.Children.Add(new TextBlock
            {
                Text = L.i[titleKey],
                Style = (Style)FindResource("HwSectionStyle")
            });

            // The summary, if any, and the items share one stack so they sit inside a single card.
            StackPanel stack = new StackPanel();

            // 요약이 있으면 제목 스타일로 먼저 보여 준다.
            if (summary != null)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = summary,
                    Style = (Style)FindResource("HwTitleStyle"),
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }

            // Null and empty lists both show the no-items text; create is never called for them.
            if (items == null || items.Count == 0)
            {
                stack.Children.Add(new TextBlock { Text = L.i["SeatHw_NoItems"], Style = (Style)FindResource("HwDetailStyle") });
            }
            else
            {
                for (int i = 0; i < items.Count; i++)
                {
                    FrameworkElement item = create(items[i]);

                    if (i > 0)
                    {
                        // Every item after the first gets 12 px of space above it within the card.
                        item.Margin = new Thickness(0, 12, 0, 0);
                    }

                    stack.Children.Add(item);
                }
            }

            // The card is added after the title, so each title sits directly above its card in
            // panelSections.
            panelSections.Children.Add(new Border
            {
                Style = (Style)FindResource("CardStyle"),
                Padding = new Thickness(14, 12, 14, 12),
                Child = stack
            });
        }

        /// <summary>
        /// A null title falls back to the unknown text. Each id with a value becomes its own "name:
        /// value" box and empty ids are dropped, so an item may have only a title.
        /// </summary>
        FrameworkElement createItem(string title, string detail, params (string name, string value)[] ids)
        {
            StackPanel stack = new StackPanel();

            stack.Children.Add(new TextBlock
            {
                Text = title ?? L.i["Common_Unknown"],
                Style = (Style)FindResource("HwTitleStyle")
            });

            if (!string.IsNullOrEmpty(detail))
            {
                stack.Children.Add(new TextBlock { Text = detail, Style = (Style)FindResource("HwDetailStyle") });
            }

            foreach ((string name, string value) in ids)
            {
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                stack.Children.Add(new TextBox
                {
                    Text = $"{name}: {value}",
                    Style = (Style)FindResource("HwIdStyle")
                });
            }

            return stack;
        }

        static string formatTime(DateTime utc)
        {
            // SpecifyKind treats the stored value as UTC whatever its Kind, so unspecified values
            // are still converted to local time.
            DateTime local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
            return local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        static string formatSpeed(long mbps)
        {
            // 100 gives "100 Mbps", 1000 gives "1 Gbps", and 2500 gives "2.5 Gbps".
            return mbps < 1000
                ? $"{mbps.ToString(CultureInfo.InvariantCulture)} Mbps"
                : $"{(mbps / 1000.0).ToString("0.#", CultureInfo.InvariantCulture)} Gbps";
        }

        /// <summary>
        /// Uses 1024 steps with no per-second suffix. 1023 gives "1023 B", 3000 gives "3 KB", and
        /// 5,500,000 gives "5.2 MB".
        /// </summary>
        static string formatRate(long bytesPerSec)
        {
            if (bytesPerSec < 1024)
            {
                return $"{bytesPerSec.ToString(CultureInfo.InvariantCulture)} B";
            }

            if (bytesPerSec < 1024 * 1024)
            {
                return $"{(bytesPerSec / 1024.0).ToString("0", CultureInfo.InvariantCulture)} KB";
            }

            return $"{(bytesPerSec / (1024.0 * 1024.0)).ToString("0.#", CultureInfo.InvariantCulture)} MB";
        }

        #endregion

        #region Live polling — 실시간 상태 폴링 (창이 열려 있는 동안 1초 주기)

        /// <summary>
        /// The tick period, read by _liveTimer's initializer.
        /// </summary>
        const int _liveIntervalMs = 1000;

        /// <summary>
        /// Three times the tick period, so the deadline survives two missed ticks before it lapses.
        /// </summary>
        const int _liveWantMs = 3000;       // 요청 신호 유효 시간 — 화면이 멈출 수 있으니 넉넉하게

        const int _offlineMs = 5000;       // 이보다 오래 보고가 없으면 연결 끊김으로 본다

        const int _staleMs = 3000;         // 이보다 오래된 실시간 데이터는 표시하지 않는다

        // 위험 색으로 바꾸는 기준
        const int _cpuHotC = 90;           // CPU 온도(°C)
        const int _gpuHotC = 85;           // GPU 온도(°C)
        /// <summary>
        /// The memory bar turns to the warning colour at 90% use and above.
        /// </summary>
        const double _memoryFullRatio = 0.9;
        /// <summary>
        /// A drive bar turns to the warning colour at 95% use and above.
        /// </summary>
        const double _driveFullRatio = 0.95;

        #endregion
    }
}
