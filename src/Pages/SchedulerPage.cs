/*
 * Shows the Windows scheduled update task that the engine reports, and lets the user register,
 * update or delete it. Each button starts an async method. The method sends an EngineRequest with
 * one action string to IUpdaterEngine, and ApplyStatus then fills the labels, badge and editor
 * from the reply. _operationCancellation is the shared busy flag: it is non-null while a request
 * runs, and each operation returns at once while it is set. _allowRegistration and _canDelete come
 * from the latest reply and decide which footer buttons are enabled. The hour and minute combo
 * boxes mirror a hidden DateTimePicker, and a re-entrancy flag keeps them from updating each other
 * in a loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using PortableManager.App.Controls;
using PortableManager.App.Engine;

namespace PortableManager.App.Pages
{
    /// <summary>
    /// Acts as a navigation page: the host reads PageTitle and calls RefreshPage, and can check
    /// BusyForPageRebuild before rebuilding the page.
    /// </summary>
    public sealed class SchedulerPage : UserControl, INavigationPage
    {
        private readonly IUpdaterEngine _engine;
        /// <summary>
        /// One tooltip is shared by every HelpMarker that AddCaption creates; the Disposed handler
        /// in the constructor releases it with the page.
        /// </summary>
        private readonly ToolTip _toolTip;
        private readonly Label _taskName;
        private readonly Label _taskState;
        private readonly Label _taskTrigger;
        private readonly Label _taskAction;
        private readonly Label _securityState;
        private readonly Label _devLock;
        private readonly StatusBadge _stateBadge;
        private readonly ComboBox _type;
        private readonly DateTimePicker _time;
        private readonly ComboBox _hour;
        private readonly ComboBox _minute;
        private readonly Panel _timeRow;
        /// <summary>
        /// These two caption fields are not readonly because they are picked up after AddCaption
        /// runs, as the last child added. UpdateEditorVisibility hides them together with their
        /// editors.
        /// </summary>
        private Control _timeCaption;
        private Control _weekdayCaption;
        private readonly FlowLayoutPanel _weekdays;
        /// <summary>
        /// The keys are English day names compared case-insensitively, so day strings from the
        /// engine match whatever their casing.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _dayChecks;
        private readonly Button _refresh;
        private readonly Button _save;
        private readonly Button _delete;
        private readonly Label _status;
        /// <summary>
        /// Non-null exactly while a status, save or delete request is running; it is the page's
        /// only busy flag and the token source for that request.
        /// </summary>
        private CancellationTokenSource _operationCancellation;
        /// <summary>
        /// Copied from the latest reply's AllowRegistration value; it starts false, so saving stays
        /// disabled until a status reply unlocks it.
        /// </summary>
        private bool _allowRegistration;
        /// <summary>
        /// True only when the last reply said the task both exists and is owned; SetBusy and
        /// ApplyStatus combine it with the busy flag.
        /// </summary>
        private bool _canDelete;
        /// <summary>
        /// Set while the combo boxes and the hidden picker copy values to each other, so the change
        /// event this raises does not bounce back.
        /// </summary>
        private bool _syncingTime;

        /// <summary>
        /// Lets the host avoid rebuilding the page while a request is still awaiting the engine.
        /// </summary>
        internal bool BusyForPageRebuild { get { return _operationCancellation != null; } }
        public string PageTitle { get { return "자동 업데이트"; } }

        public SchedulerPage(IUpdaterEngine engine)
        {
            // The dictionary must exist before the AddDay calls further down, which fill it.
            _dayChecks = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
            _engine = engine;
            _toolTip = CreateToolTip();
            Disposed += delegate { _toolTip.Dispose(); };

            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = Padding.Empty;

            PageHeader header = new PageHeader(
                "자동 업데이트",
                "Windows 예약 작업으로 정해진 때에 프로그램 관리 목록의 프로그램을 자동으로 설치 · 업데이트합니다(버전 확인 전용 · 설치판 다운로드 항목은 하지 않음). 예약 작업은 지금 실행 중인 PortableManager.exe의 위치에 연결됩니다."
            );
            Surface footer = new Surface();
            footer.Dock = DockStyle.Bottom;
            footer.Height = Theme.S(64);
            footer.BorderSides = AnchorStyles.Top;
            footer.UseAltBackground = true;
            _save = new FlatButton("등록 / 갱신", ButtonVariant.Primary, Glyph.Check);
            // These handlers are async void delegates. Each target method catches its own
            // exceptions and shows them in the status label, so none escape to the UI thread.
            _save.Click += async delegate { await SaveSchedulerAsync(); };
            _refresh = new FlatButton("새로고침", ButtonVariant.Secondary, Glyph.Refresh);
            _refresh.Click += async delegate { await LoadStatusAsync(); };
            _delete = new FlatButton("예약 작업 삭제", ButtonVariant.Danger, Glyph.Trash);
            _delete.Click += async delegate { await DeleteSchedulerAsync(); };
            _status = new Label();
            _status.AutoSize = false;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.ForeColor = Theme.Muted;
            _status.Font = Theme.MetaFont;
            _status.BackColor = Color.Transparent;
            _status.AutoEllipsis = true;
            footer.Controls.AddRange(new Control[] { _save, _refresh, _delete, _status });
            // Places the three buttons left to right, vertically centred, and gives the status
            // label the rest of the width, with a floor of 40. For example, with a footer 800
            // wide, _delete.Right at 400 and S(40) equal to 40, the label is 360 wide.
            footer.Resize += delegate
            {
                int buttonTop = (footer.Height - _save.Height) / 2;
                _save.Location = new Point(Theme.S(24), buttonTop);
                _refresh.Location = new Point(_save.Right + Theme.S(8), buttonTop);
                _delete.Location = new Point(_refresh.Right + Theme.S(8), buttonTop);
                _status.SetBounds(_delete.Right + Theme.S(18), 0, Math.Max(40, footer.Width - _delete.Right - Theme.S(40)), footer.Height);
            };

            TableLayoutPanel body = new TableLayoutPanel();
            body.Dock = DockStyle.Fill;
            body.ColumnCount = 2;
            body.RowCount = 1;
            body.BackColor = Theme.Background;
            body.Padding = Theme.P(24, 18, 24, 18);
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Panel currentCard = CreateCard();
            currentCard.Margin = Theme.P(0, 0, 10, 0);
            FlowLayoutPanel currentLayout = CreateVerticalLayout();
            currentLayout.Controls.Add(CreateSectionTitle("현재 예약 작업"));
            _stateBadge = new StatusBadge();
            _stateBadge.Margin = Theme.P(0, 0, 0, 14);
            currentLayout.Controls.Add(_stateBadge);
            _taskName = AddValue(currentLayout, "작업 이름");
            _taskState = AddValue(currentLayout, "상태");
            _taskTrigger = AddValue(currentLayout, "실행 시점");
            _taskAction = AddValue(currentLayout, "실행 명령");
            _securityState = AddValue(currentLayout, "소유권 / 안전 검증");
            _devLock = new Label();
            _devLock.Width = Theme.S(600);
            _devLock.Height = Theme.S(56);
            _devLock.ForeColor = Theme.Warning;
            // The warning tint is the default look; ApplyStatus recolours this label green or
            // amber each time a reply arrives.
            _devLock.BackColor = Theme.Blend(Theme.Card, Theme.Warning, 10);
            _devLock.Font = Theme.Font(10F, FontStyle.Bold);
            _devLock.Padding = Theme.P(12, 8, 12, 8);
            _devLock.Margin = Theme.P(0, 12, 0, 0);
            _devLock.UseMnemonic = false;
            currentLayout.Controls.Add(_devLock);
            // Stays hidden until ApplyStatus gives it non-blank text.
            _devLock.Visible = false;
            currentCard.Controls.Add(currentLayout);

            Panel setupCard = CreateCard();
            setupCard.Margin = Theme.P(10, 0, 0, 0);
            FlowLayoutPanel setupLayout = CreateVerticalLayout();
            setupLayout.Controls.Add(CreateSectionTitle("예약 실행 설정"));
            AddCaption(setupLayout, "실행 방식", "예약 작업을 매일, 매주 또는 Windows 로그온 시 실행하도록 선택합니다.");
            _type = new ComboBox();
            _type.Width = Theme.S(360);
            _type.DropDownStyle = ComboBoxStyle.DropDownList;
            _type.Font = Theme.BodyFont;
            _type.Margin = Theme.P(0, 2, 0, 16);
            _type.Items.AddRange(new object[] {
                new ScheduleChoice("Daily", "매일"),
                new ScheduleChoice("Weekly", "매주"),
                new ScheduleChoice("Logon", "Windows 로그온 시")
            });
            _type.SelectedIndex = 0;
            _type.SelectedIndexChanged += delegate { UpdateEditorVisibility(); };
            setupLayout.Controls.Add(_type);

            AddCaption(setupLayout, "실행 시각", "매일/매주 예약 작업을 실행할 시각입니다. 24시간 형식(HH:mm)으로 저장됩니다.");
            // AddCaption adds its host panel last, so the last child is this caption's panel;
            // keeping it lets the time caption hide with the time row.
            _timeCaption = setupLayout.Controls[setupLayout.Controls.Count - 1];
            _time = new DateTimePicker();
            // The picker is never shown. It holds the time value itself, and the hour and minute
            // combo boxes are the visible editor for it.
            _time.Width = Theme.S(10);
            _time.Format = DateTimePickerFormat.Custom;
            _time.CustomFormat = "HH:mm";
            _time.ShowUpDown = true;
            // The default schedule time is 03:00 on today's date; only the hour and minute are
            // ever read back.
            _time.Value = DateTime.Today.AddHours(3);
            _time.Visible = false;
            _hour = new ComboBox();
            _hour.DropDownStyle = ComboBoxStyle.DropDownList;
            _hour.Width = Theme.S(96);
            _hour.Font = Theme.BodyFont;
            _hour.MaxDropDownItems = 12;
            _minute = new ComboBox();
            _minute.DropDownStyle = ComboBoxStyle.DropDownList;
            _minute.Width = Theme.S(96);
            _minute.Font = Theme.BodyFont;
            _minute.MaxDropDownItems = 12;
            // The item index equals the hour or minute number; PushPickerToTime and
            // PullTimeToPicker both depend on that to convert without parsing text.
            for (int hour = 0; hour < 24; hour++) _hour.Items.Add(hour.ToString("00") + "시");
            for (int minute = 0; minute < 60; minute++) _minute.Items.Add(minute.ToString("00") + "분");
            // When either combo box changes it writes to the picker, and a picker change writes
            // back to the combo boxes; _syncingTime breaks the cycle.
            _hour.SelectedIndexChanged += delegate { PushPickerToTime(); };
            _minute.SelectedIndexChanged += delegate { PushPickerToTime(); };
            _time.ValueChanged += delegate { PullTimeToPicker(); };
            _timeRow = new Panel();
            _timeRow.Width = Theme.S(360);
            _timeRow.Height = Theme.S(40);
            _timeRow.Margin = Theme.P(0, 2, 0, 16);
            _timeRow.BackColor = Color.Transparent;
            _hour.Location = new Point(0, Theme.S(2));
            _minute.Location = new Point(_hour.Right + Theme.S(10), Theme.S(2));
            _timeRow.Controls.Add(_hour);
            _timeRow.Controls.Add(_minute);
            _timeRow.Controls.Add(_time);
            setupLayout.Controls.Add(_timeRow);
            // Selects 03 and 00 in the combo boxes to match the default picker value, because no
            // ValueChanged has fired yet.
            PullTimeToPicker();

            AddCaption(setupLayout, "요일", "실행 방식을 매주로 선택했을 때 예약 작업을 실행할 요일을 하나 이상 선택합니다.");
            // Captured the same way as _timeCaption, so the weekday caption hides with the day
            // chips whenever the type is not weekly.
            _weekdayCaption = setupLayout.Controls[setupLayout.Controls.Count - 1];
            _weekdays = new FlowLayoutPanel();
            _weekdays.FlowDirection = FlowDirection.LeftToRight;
            _weekdays.WrapContents = true;
            _weekdays.Width = Theme.S(420);
            _weekdays.Height = Theme.S(48);
            _weekdays.Margin = Theme.P(0, 2, 0, 16);
            _weekdays.BackColor = Color.Transparent;
            AddDay("Monday", "월");
            AddDay("Tuesday", "화");
            AddDay("Wednesday", "수");
            AddDay("Thursday", "목");
            AddDay("Friday", "금");
            AddDay("Saturday", "토");
            AddDay("Sunday", "일");
            setupLayout.Controls.Add(_weekdays);

            Label information = new Label();
            information.Text = "예약 작업은 현재 Windows 사용자 계정으로, 관리자 권한 없이, 그 사용자가 로그온해 있을 때 실행되도록 등록합니다.\r\n앞선 업데이트가 아직 실행 중이면 새 실행은 겹쳐 실행되지 않습니다.";
            information.Width = Theme.S(560);
            information.Height = Theme.S(64);
            information.ForeColor = Theme.Muted;
            information.Font = Theme.MetaFont;
            information.BackColor = Color.Transparent;
            information.Margin = Theme.P(0, 8, 0, 0);
            setupLayout.Controls.Add(information);
            setupCard.Controls.Add(setupLayout);
            body.Controls.Add(currentCard, 0, 0);
            body.Controls.Add(setupCard, 1, 0);
            // Stretches each card's children to the card's width minus 24, with a minimum of
            // S(260). The badge keeps its own size. In the setup card, direct ComboBox children
            // are skipped, and _type is then capped at S(360). For example, a setup layout 500
            // wide gives children 476 and _type 360; the hour and minute boxes sit inside _timeRow
            // and are not resized.
            EventHandler syncCardContentLayout = delegate
            {
                int currentWidth = Math.Max(Theme.S(260), currentLayout.ClientSize.Width - Theme.S(24));
                foreach (Control child in currentLayout.Controls)
                {
                    if (!(child is StatusBadge)) child.Width = currentWidth;
                }
                int setupWidth = Math.Max(Theme.S(260), setupLayout.ClientSize.Width - Theme.S(24));
                foreach (Control child in setupLayout.Controls)
                {
                    if (!(child is ComboBox)) child.Width = setupWidth;
                }
                _type.Width = Math.Min(Theme.S(360), setupWidth);
            };
            // Both cards share one handler, so a resize of either card re-widths the children of
            // both.
            currentLayout.Resize += syncCardContentLayout;
            setupLayout.Resize += syncCardContentLayout;
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
            // Daily is selected at this point, so the time row shows and the weekday chips stay
            // hidden until another type is chosen.
            UpdateEditorVisibility();
        }

        public void RefreshPage()
        {
            // Does nothing while another request is running, so navigating back to the page cannot
            // start a second request.
            if (_operationCancellation == null) BeginLoadStatus();
        }

        /// <summary>
        /// A fire-and-forget wrapper for RefreshPage; LoadStatusAsync handles its own errors, so
        /// nothing is lost by not awaiting it.
        /// </summary>
        private async void BeginLoadStatus()
        {
            await LoadStatusAsync();
        }

        private async System.Threading.Tasks.Task LoadStatusAsync()
        {
            // A second click while busy is ignored rather than queued.
            if (_operationCancellation != null) return;
            _operationCancellation = new CancellationTokenSource();
            SetBusy(true, "예약 작업 상태 확인 중...");
            try
            {
                EngineRequest request = new EngineRequest();
                request.Action = "schedulerStatus";
                EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success)
                {
                    _status.Text = "상태 확인 실패: " + response.Message;
                    // Returning here still runs the finally block, which hands this failure text
                    // to SetBusy so it stays on screen.
                    return;
                }
                ApplyStatus(response);
                _status.Text = "예약 작업 상태를 확인했습니다.";
            }
            catch (Exception error)
            {
                _status.Text = "상태 확인 오류: " + error.Message;
            }
            finally
            {
                // The field is cleared before SetBusy(false), because UpdateSaveEnabled reads it;
                // in the other order the save button would stay disabled.
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetBusy(false, _status.Text);
            }
        }

        /// <summary>
        /// Takes the time from the picker's displayed text if that text parses as HH:mm, and pushes
        /// it into Value when it differs. Otherwise it falls back to Value. The result is always
        /// two-digit, invariant-culture "HH:mm"; for example, text "09:30" returns "09:30".
        /// </summary>
        private string ReadCommittedScheduleTime()
        {
            string typed = (_time.Text ?? string.Empty).Trim();
            DateTime parsed;
            if (DateTime.TryParseExact(typed, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                if (_time.Value.Hour != parsed.Hour || _time.Value.Minute != parsed.Minute)
                {
                    // Keeps the picker's date part and changes only the hour and minute. Setting
                    // Value raises ValueChanged, which moves the combo boxes to match.
                    _time.Value = _time.Value.Date.AddHours(parsed.Hour).AddMinutes(parsed.Minute);
                }
                return parsed.ToString("HH:mm", CultureInfo.InvariantCulture);
            }
            return _time.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        private void PushPickerToTime()
        {
            // Skips the update during a sync already in progress, or while either combo box has no
            // selection (index -1), which would give a wrong offset.
            if (_syncingTime || _hour.SelectedIndex < 0 || _minute.SelectedIndex < 0) return;
            _syncingTime = true;
            try
            {
                // For example, hour index 14 and minute index 5 give today at 14:05. The
                // ValueChanged this raises reaches PullTimeToPicker, which returns at once because
                // the flag is set.
                _time.Value = _time.Value.Date.AddHours(_hour.SelectedIndex).AddMinutes(_minute.SelectedIndex);
            }
            finally { _syncingTime = false; }
        }

        private void PullTimeToPicker()
        {
            // Also runs once from the constructor, and whenever ApplyStatus or
            // ReadCommittedScheduleTime sets the picker value.
            if (_syncingTime) return;
            _syncingTime = true;
            try
            {
                _hour.SelectedIndex = _time.Value.Hour;
                _minute.SelectedIndex = _time.Value.Minute;
            }
            finally { _syncingTime = false; }
        }

        /// <summary>
        /// Every check that does not need the engine runs before the busy flag is set, so a
        /// rejected save never disables the page.
        /// </summary>
        private async System.Threading.Tasks.Task SaveSchedulerAsync()
        {
            if (_operationCancellation != null) return;
            // Mirrors the disabled button state; the engine's last reply decides whether saving is
            // allowed at all.
            if (!_allowRegistration)
            {
                _status.Text = "현재 DEV 안전 잠금 상태에서는 예약 작업을 등록하지 않습니다.";
                return;
            }
            ScheduleChoice choice = _type.SelectedItem as ScheduleChoice;
            if (choice == null) return;
            List<string> selectedDays = new List<string>();
            foreach (KeyValuePair<string, CheckBox> day in _dayChecks)
            {
                if (day.Value.Checked) selectedDays.Add(day.Key);
            }
            // Only a weekly schedule needs at least one day. For Daily and Logon, the list of
            // checked days is still sent as collected, and it may be empty.
            if (choice.Value.Equals("Weekly", StringComparison.OrdinalIgnoreCase) && selectedDays.Count == 0)
            {
                _status.Text = "매주 실행은 하나 이상의 요일을 선택해주세요.";
                return;
            }

            _operationCancellation = new CancellationTokenSource();
            SetBusy(true, "예약 작업 등록/갱신 중...");
            try
            {
                EngineRequest request = new EngineRequest();
                request.Action = "saveScheduler";
                request.Data["Type"] = choice.Value;
                // The time is sent for every type, Logon included; the picker's displayed text
                // wins over its stored value.
                request.Data["Time"] = ReadCommittedScheduleTime();
                request.Data["Days"] = selectedDays.ToArray();
                EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success)
                {
                    _status.Text = "예약 작업 저장 실패: " + response.Message;
                    return;
                }
                // The save reply is read with the same keys as a status reply, so the card shows
                // the task as it stands after the save.
                ApplyStatus(response);
                _status.Text = "예약 작업을 저장했습니다.";
            }
            catch (Exception error)
            {
                _status.Text = "예약 작업 저장 오류: " + error.Message;
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetBusy(false, _status.Text);
            }
        }

        private async System.Threading.Tasks.Task DeleteSchedulerAsync()
        {
            if (_operationCancellation != null) return;
            // Confirmation happens before the page turns busy; answering No or closing the box
            // leaves everything unchanged.
            DialogResult answer = MessageBox.Show(FindForm(), "현재 Portable Manager가 소유한 예약 작업을 삭제하시겠습니까?", "예약 작업 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes) return;

            _operationCancellation = new CancellationTokenSource();
            SetBusy(true, "예약 작업 삭제 중...");
            try
            {
                EngineRequest request = new EngineRequest();
                request.Action = "removeScheduler";
                EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success)
                {
                    _status.Text = "예약 작업 삭제 실패: " + response.Message;
                    return;
                }
                ApplyStatus(response);
                _status.Text = "예약 작업을 삭제했습니다.";
            }
            catch (Exception error)
            {
                _status.Text = "예약 작업 삭제 오류: " + error.Message;
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetBusy(false, _status.Text);
            }
        }

        /// <summary>
        /// Every key is read with a default, so a missing key shows as empty or as not registered
        /// instead of throwing. For security, MultipleMatches wins first, then Owned, then Exists.
        /// For example, Exists true, Owned false and MultipleMatches false give the
        /// ownership-blocked text and a red warning badge.
        /// </summary>
        private void ApplyStatus(EngineResponse response)
        {
            _taskName.Text = EngineData.String(response.Data, "TaskName", "");
            bool exists = EngineData.Boolean(response.Data, "Exists", false);
            bool owned = EngineData.Boolean(response.Data, "Owned", false);
            bool ambiguous = EngineData.Boolean(response.Data, "MultipleMatches", false);
            // The engine's State text is shown only when the task exists; otherwise the label
            // shows the fixed not-registered text.
            _taskState.Text = exists ? EngineData.String(response.Data, "State", "Unknown") : "등록 안 됨";
            _taskAction.Text = EngineData.String(response.Data, "Action", "");
            _securityState.Text = ambiguous
                ? "같은 이름의 작업이 여러 개 있어 변경 차단"
                : owned ? "현재 Portable Manager 소유 / 검증 정상"
                : exists ? "소유권을 확인할 수 없어 변경 차단"
                : "등록된 작업 없음";
            // The badge text reuses _taskState.Text, so it must be built after that label is set.
            _stateBadge.SetState(
                ambiguous ? "변경 차단" : !exists ? "등록 안 됨" : !owned ? "변경 차단" : "등록됨 · " + _taskState.Text,
                ambiguous ? Theme.Danger : !exists ? Theme.Info : owned ? Theme.Success : Theme.Danger,
                ambiguous ? Glyph.Warning : !exists ? Glyph.Minus : owned ? Glyph.Check : Glyph.Warning);
            // Without a Trigger dictionary, the editor keeps the user's current type, time and day
            // choices; only the trigger label is reset.
            IDictionary<string, object> trigger = EngineData.Dictionary(response.Data, "Trigger");
            if (trigger != null)
            {
                _taskTrigger.Text = EngineData.String(trigger, "Description", "");
                // An unknown type string matches no item in SelectScheduleType, so the current
                // selection stays.
                SelectScheduleType(EngineData.String(trigger, "Type", "Daily"));
                string time = EngineData.String(trigger, "Time", "");
                DateTime parsed;
                // An unparseable time leaves the picker as it is; a valid one goes through
                // ValueChanged into the combo boxes.
                if (DateTime.TryParseExact(time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                    _time.Value = DateTime.Today.AddHours(parsed.Hour).AddMinutes(parsed.Minute);
                // All days are cleared first, so days checked from an earlier reply or by the user
                // do not survive into this one.
                foreach (CheckBox check in _dayChecks.Values) check.Checked = false;
                System.Collections.IList days = EngineData.List(trigger, "Days");
                if (days != null)
                {
                    foreach (object day in days)
                    {
                        string text = Convert.ToString(day);
                        CheckBox check;
                        // Day names that are not keys in the dictionary are ignored without error.
                        if (_dayChecks.TryGetValue(text, out check)) check.Checked = true;
                    }
                }
            }
            else
            {
                _taskTrigger.Text = "없음";
            }
            // A missing AllowRegistration key counts as false and locks saving.
            _allowRegistration = EngineData.Boolean(response.Data, "AllowRegistration", false);
            string explicitLock = EngineData.String(response.Data, "LockReason", "");
            // When registration is not allowed, the engine's LockReason is shown. If it is blank,
            // the label is hidden by the visibility check that follows.
            _devLock.Text = _allowRegistration
                ? "실제 업데이트 잠금 해제 상태 · 예약 작업 등록/갱신 가능"
                : explicitLock;
            _devLock.ForeColor = _allowRegistration ? Theme.Success : Theme.Warning;
            _devLock.BackColor = Theme.Blend(Theme.Card, _allowRegistration ? Theme.Success : Theme.Warning, 10);
            _devLock.Visible = !string.IsNullOrWhiteSpace(_devLock.Text);
            _canDelete = exists && owned;
            // During an operation the busy flag is still set here, so delete stays off;
            // SetBusy(false) in the finally block enables it later through _canDelete.
            _delete.Enabled = _canDelete && _operationCancellation == null;
            UpdateEditorVisibility();
            UpdateSaveEnabled();
        }

        /// <summary>
        /// Enables or disables every editor and the refresh button at once. Save goes through
        /// UpdateSaveEnabled, which reads _operationCancellation, so callers set or clear that
        /// field before calling this method.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            _refresh.Enabled = !busy;
            _type.Enabled = !busy;
            _time.Enabled = !busy;
            _hour.Enabled = !busy;
            _minute.Enabled = !busy;
            _weekdays.Enabled = !busy;
            _delete.Enabled = !busy && _canDelete;
            // A null status becomes an empty label, never null text.
            _status.Text = status ?? "";
            UpdateSaveEnabled();
        }

        private void UpdateSaveEnabled()
        {
            // Save needs two things: no request running, and registration unlocked by the latest
            // reply.
            _save.Enabled = _operationCancellation == null && _allowRegistration;
        }

        /// <summary>
        /// Daily and Weekly show the time row and caption, Weekly also shows the day chips, and
        /// Logon hides both. A missing selection is treated as Daily. The captions are checked for
        /// null because the _type change handler is attached before they are captured.
        /// </summary>
        private void UpdateEditorVisibility()
        {
            ScheduleChoice choice = _type.SelectedItem as ScheduleChoice;
            string value = choice == null ? "Daily" : choice.Value;
            bool time = value.Equals("Daily", StringComparison.OrdinalIgnoreCase) || value.Equals("Weekly", StringComparison.OrdinalIgnoreCase);
            _timeRow.Visible = time;
            if (_timeCaption != null) _timeCaption.Visible = time;
            _weekdays.Visible = value.Equals("Weekly", StringComparison.OrdinalIgnoreCase);
            if (_weekdayCaption != null) _weekdayCaption.Visible = _weekdays.Visible;
        }

        private void SelectScheduleType(string value)
        {
            for (int index = 0; index < _type.Items.Count; index++)
            {
                ScheduleChoice choice = _type.Items[index] as ScheduleChoice;
                // A null value is compared as empty and matches no choice; the first
                // case-insensitive match wins.
                if (choice != null && choice.Value.Equals(value ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    _type.SelectedIndex = index;
                    break;
                }
            }
        }

        /// <summary>
        /// The value is the English key used in requests and replies; the label is the text drawn
        /// on the chip. Reusing a value would replace its dictionary entry, while both chips would
        /// stay on screen.
        /// </summary>
        private void AddDay(string value, string label)
        {
            DayChip check = new DayChip();
            check.Text = label;
            check.Width = Theme.S(48);
            check.Height = Theme.S(38);
            check.Margin = Theme.P(0, 0, 8, 0);
            _dayChecks[value] = check;
            _weekdays.Controls.Add(check);
        }

        /// <summary>
        /// Each card fills its table cell; the two cards differ only in the margins the constructor
        /// sets.
        /// </summary>
        private static Panel CreateCard()
        {
            return new Surface
            {
                Dock = DockStyle.Fill,
                Padding = Theme.P(24, 18, 18, 18)
            };
        }

        /// <summary>
        /// A top-down, non-wrapping flow that scrolls when a card is taller than the space it has.
        /// </summary>
        private static FlowLayoutPanel CreateVerticalLayout()
        {
            FlowLayoutPanel layout = new FlowLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.FlowDirection = FlowDirection.TopDown;
            layout.WrapContents = false;
            layout.AutoScroll = true;
            layout.BackColor = Theme.Card;
            return layout;
        }

        private static Label CreateSectionTitle(string text)
        {
            ThemedLabel title = new ThemedLabel();
            title.Text = text;
            title.Role = "section";
            title.Width = Theme.S(560);
            title.Height = Theme.S(40);
            title.Margin = Theme.P(0, 0, 0, 8);
            // The role is set before ApplyTheme so the label takes the section styling.
            title.ApplyTheme();
            return title;
        }

        /// <summary>
        /// Used by AddValue for captions that have no help marker.
        /// </summary>
        private void AddCaption(FlowLayoutPanel parent, string text) { AddCaption(parent, text, ""); }

        /// <summary>
        /// The help marker's right edge is held at S(360), so it lines up with the right side of
        /// the S(360)-wide editors.
        /// </summary>
        private static int CaptionHelpRight { get { return Theme.S(360); } }

        private void AddCaption(FlowLayoutPanel parent, string text, string helpText)
        {
            Panel host = new Panel();
            host.Width = Theme.S(560);
            host.Height = Theme.S(28);
            host.Margin = Padding.Empty;
            host.BackColor = Theme.Card;
            Label caption = new Label();
            caption.Text = text;
            caption.AutoSize = true;
            caption.Location = new Point(0, Theme.S(4));
            caption.Font = Theme.CaptionFont;
            caption.ForeColor = Theme.Muted;
            caption.BackColor = Color.Transparent;
            host.Controls.Add(caption);
            if (!string.IsNullOrWhiteSpace(helpText))
            {
                HelpMarker help = new HelpMarker(_toolTip, helpText);
                // Puts the marker at the capped right edge but never over the caption text:
                // max(caption width + 8, min(360, host width) - marker width). For example, a
                // caption 80 wide, a marker 20 wide and a host 560 wide give max(88, 340) = 340.
                Action place = delegate { help.Location = new Point(Math.Max(caption.PreferredWidth + Theme.S(8), Math.Min(CaptionHelpRight, host.Width) - help.Width), Theme.S(1)); };
                place();
                host.Resize += delegate { place(); };
                host.Controls.Add(help);
            }
            parent.Controls.Add(host);
        }

        private static ToolTip CreateToolTip()
        {
            return UiKit.CreateToolTip();
        }

        /// <summary>
        /// Adds a caption and a value label and returns the label for ApplyStatus to fill; it shows
        /// "-" until the first reply. UseMnemonic is off so an ampersand in a task name shows
        /// literally.
        /// </summary>
        private Label AddValue(FlowLayoutPanel parent, string caption)
        {
            AddCaption(parent, caption);
            Label value = new Label();
            value.Text = "-";
            value.Width = Theme.S(600);
            value.Height = Theme.S(30);
            value.ForeColor = Theme.Text;
            value.Font = Theme.BodyFont;
            value.BackColor = Color.Transparent;
            value.AutoEllipsis = true;
            value.UseMnemonic = false;
            value.Margin = Theme.P(0, 0, 0, 10);
            parent.Controls.Add(value);
            return value;
        }

        /// <summary>
        /// Value is the engine-facing type sent as Type and matched in SelectScheduleType; ToString
        /// returns Label, which the combo box displays.
        /// </summary>
        private sealed class ScheduleChoice
        {
            public string Value { get; private set; }
            public string Label { get; private set; }
            public ScheduleChoice(string value, string label) { Value = value; Label = label; }
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// A checkbox drawn entirely by this class as a rounded chip. Hovering tints an unchecked
        /// chip, and checking fills it with the accent colour.
        /// </summary>
        private sealed class DayChip : CheckBox, IThemedControl
        {
            private bool _hover;
            public DayChip()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
                Font = Theme.BodyBoldFont;
            }
            public void ApplyTheme() { Invalidate(); }
            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                // Clears to the parent's background so the corners outside the rounded shape blend
                // with the card.
                g.Clear(Parent == null ? Theme.Card : Parent.BackColor);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The half-pixel inset keeps the one-pixel border inside the control's bounds.
                RectangleF b = new RectangleF(.5F, .5F, Width - 1.5F, Height - 1.5F);
                Color fill = Checked ? Theme.Accent : (_hover ? Theme.ButtonHover : Theme.ButtonBack);
                // Disabled takes precedence over both the checked and hover fills.
                if (!Enabled) fill = Theme.DisabledBack;
                Theme.FillRound(g, fill, b, Theme.Sf(6));
                Theme.DrawRound(g, Checked ? Theme.Accent : Theme.StrongBorder, b, Theme.Sf(6), 1);
                // The focus ring is drawn two pixels inside the outer border so both stay visible.
                if (Focused) Theme.DrawRound(g, Theme.Text, new RectangleF(2.5F, 2.5F, Width - 5.5F, Height - 5.5F), Theme.Sf(5), 1);
                TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Width, Height), !Enabled ? Theme.DisabledText : (Checked ? Theme.AccentText : Theme.Text), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }

        private sealed class StatusBadge : Control, IThemedControl
        {
            /// <summary>
            /// The badge starts with status-checking text, a Refresh glyph and no colour until the
            /// first SetState.
            /// </summary>
            private string _text = "상태 확인 중";
            private Color _color = Color.Empty;
            private Glyph _glyph = Glyph.Refresh;
            public StatusBadge()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Size = new Size(Theme.S(300), Theme.S(34));
            }
            public void SetState(string text, Color color, Glyph glyph)
            {
                _text = text ?? "";
                _color = color;
                _glyph = glyph;
                Invalidate();
            }
            public void ApplyTheme() { Invalidate(); }
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(Parent == null ? Theme.Card : Parent.BackColor);
                // An empty colour, as before any SetState call, falls back to Theme.Info.
                UiKit.DrawPill(e.Graphics, new Rectangle(0, 0, Width, Height), _text, _color.IsEmpty ? Theme.Info : _color, _glyph, Theme.Font(10.5F, FontStyle.Bold), false);
            }
        }
    }
}
