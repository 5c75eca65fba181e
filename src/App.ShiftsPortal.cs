/*
 * Nested helper classes inside App that hold the controls and state behind several dialogs and
 * event handlers. A capacity override editor adds or updates one minutes value per work center and
 * day, and on save copies its rows back into the plan. Shift dialogs open a cash shift or count
 * and close one through app.Commit, then rebuild the shift page. A portal dialog confirms each
 * customer-sharing action and sends the request on a worker thread, guarding UI updates against a
 * closed window. The daily summary card resizes to its host and fills a text summary of today's
 * figures, and the daily report view prints or saves its text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.IO.Compression;

internal partial class App : Form
{
    private sealed partial class CapacityOverrideEditor
    {
        /// <summary>
        /// Rejects the request when no center is selected or the picked date falls outside the
        /// plan's start and end days, comparing dates only. It then looks for an existing row with
        /// the same center and day: if one exists only its minutes change, otherwise a new row is
        /// appended. Example: choosing the day after plan.end sets the date message and adds
        /// nothing.
        /// </summary>
        public void AddOverride(object s,EventArgs e)
        {
            CapacityOverride a;
            // The match object carries the chosen center and day key so its Matches method can
            // serve as the predicate for rows.FirstOrDefault; Matches reads only name and day.
            App.CapacityOverrideEditor.OverrideMatch c = new App.CapacityOverrideEditor.OverrideMatch();
            c.owner = this;
            c.window = window;
            c.plan = plan;
            if(center.SelectedItem==null) status.Text="Önce açık iş emri olan bir iş merkezi seçin.";
            else if(date.Value.Date<plan.start.Date || date.Value.Date>plan.end.Date) status.Text="Planın başlangıç ve bitiş tarihleri arasında bir gün seçin.";
            else
            {
                // The day key from CapacityCalendar.Day is compared as an exact string, so two
                // overrides are duplicates only when both this key and the center match.
                c.day=CapacityCalendar.Day(date.Value);
                c.name=(string)center.SelectedItem;
                a=rows.FirstOrDefault(c.Matches);
                if(a==null)
                {
                    // The 1000-row cap is checked only when a new row would be created, so an
                    // existing row can still be updated when the list is full.
                    if(rows.Count>=1000)
                    {
                        status.Text="En çok 1000 istisna eklenebilir.";
                        return;
                    }
                    a=new CapacityOverride {Center=c.name,Day=c.day};
                    rows.Add(a);
                }
                // Minutes are assigned whether the row was just created or found, so adding the
                // same center and day again overwrites the earlier value instead of duplicating
                // it.
                a.Minutes=minutes.Value;
                refresh();
                status.Text="Gün eklendi. Hafta sonuysa ana ekranda ilgili çalışma seçeneğini de açın.";
            }
        }
        /// <summary>
        /// Casts the current grid row's Tag to CapacityOverride and removes that same instance from
        /// rows; the grid must carry the row objects in Tag for this to remove anything.
        /// </summary>
        public void RemoveOverride(object s,EventArgs e)
        {
            if(grid.CurrentRow!=null)
            {
                rows.Remove((CapacityOverride)grid.CurrentRow.Tag);
                refresh();
            }
        }
        /// <summary>
        /// Replaces the whole contents of plan.target with the edited list, so removals take effect
        /// too. DialogResult is set to OK before Close, so the ShowDialog call returns OK.
        /// </summary>
        public void SaveOverrides(object s,EventArgs e)
        {
            plan.target.Clear();
            plan.target.AddRange(rows);
            window.dialog.DialogResult=DialogResult.OK;
            window.dialog.Close();
        }
        internal sealed class OverrideMatch
        {
            public App.CapacityOverrideEditor owner;
            public App.OverrideDialog window;
            public App.OverridePlan plan;
            public string day;
            public string name;
            public OverrideMatch()
            {
            }
            public bool Matches(CapacityOverride x) => StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),true).Equals(x.Center,name) && x.Day==day;
        }
    }
    /// <summary>
    /// Holds the cashier page controls so keyboard shortcuts can be bound to parameterless methods
    /// that click or focus them.
    /// </summary>
    private sealed class CashierShortcutState
    {
        public string[] names;
        public ToolTip tips;
        public App app;
        public TabPage page;
        public TextBox barcode;
        public Button cash;
        public Button card;
        public Button other;
        public FlowLayoutPanel bottom;
        public CashierShortcutState()
        {
        }
        public void ClickCash()
        {
            cash.PerformClick();
        }
        public void ClickCard()
        {
            card.PerformClick();
        }
        public void FocusBarcode()
        {
            barcode.Focus();
            barcode.SelectAll();
        }
        public void FocusTouchSearch()
        {
            // Searches bottom and all nested controls for a TextBox named touchSearch, doing
            // nothing if none is found. It scrolls before focusing so the box is visible inside
            // the flow panel.
            TextBox a = bottom.Controls.Find("touchSearch",true).OfType<TextBox>().FirstOrDefault();
            if(a!=null)
            {
                bottom.ScrollControlIntoView(a);
                a.Focus();
                a.SelectAll();
            }
        }
        public void ClickOther()
        {
            other.PerformClick();
        }
        /// <summary>
        /// Always disposes the tooltip, but clears the app's shortcut list only while the app still
        /// points at this page. That way disposing an older page leaves shortcuts registered for a
        /// newer one in place.
        /// </summary>
        public void PageDisposed(object s,EventArgs e)
        {
            tips.Dispose();
            if(app.cashierShortcutPage==page)
            {
                app.cashierShortcutPage=null;
                app.cashierShortcuts.Clear();
            }
        }
    }
    private sealed class ShortcutNameMatch
    {
        public App.CashierShortcutState state;
        public int index;
        public ShortcutNameMatch()
        {
        }
        /// <summary>
        /// Exact, case-sensitive match of the button's Text against names[index]; index must lie
        /// within names.
        /// </summary>
        public bool Matches(Button x) => x.Text==state.names[index];
    }
    private sealed class ShortcutButton
    {
        public App.ShortcutNameMatch match;
        public App.CashierShortcutState state;
        public Button button;
        public ShortcutButton()
        {
        }
        public void Click()
        {
            button.PerformClick();
        }
    }
    private sealed class ShiftListState
    {
        public DataGridView grid;
        public App app;
        public ShiftListState()
        {
        }
        /// <summary>
        /// Does nothing without a current row. The shift id is read from the first cell and cast to
        /// string. The dialog shows the expected cash and takes a counted amount from 0 to
        /// 1,000,000,000. The finally block disposes the dialog however ShowDialog ends.
        /// </summary>
        public void CountAndClose()
        {
            FlowLayoutPanel a;
            App.ShiftListState.CountForm b;
            App.ShiftListState.CountDialog c;
            App.ShiftListState.ShiftId d;
            if(grid.CurrentRow==null) return;
            d=new App.ShiftListState.ShiftId();
            d.id=(string)grid.CurrentRow.Cells[0].Value;
            c=new App.ShiftListState.CountDialog();
            c.d=app.Editor("Kasa sayımı");
            try
            {
                b=new App.ShiftListState.CountForm();
                b.dialog=c;
                b.shift=d;
                b.owner=this;
                a=app.Flow(c.d,true);
                // The expected amount is formatted with N2 in the current culture, with the lira
                // sign appended.
                a.Controls.Add(app.L("Beklenen nakit: "+app.data.ShiftExpected(d.id).ToString("N2")+" ₺",18));
                b.amount=app.Number(a,"Fiziksel sayılan nakit",0,0,1000000000m);
                a.Controls.Add(app.L("",10));
                a.Controls.Add(app.Btn("Sayımı kaydet ve vardiyayı kapat",b.Save,true));
                c.d.ShowDialog(app);
            }
            finally
            {
                if(c.d!=null) c.d.Dispose();
            }
        }
        public void Export()
        {
            app.ExportGrid(grid,"kasa-vardiyalari");
        }
        internal sealed class ShiftId
        {
            public string id;
            public ShiftId()
            {
            }
        }
        internal sealed class CountDialog
        {
            public Form d;
            public CountDialog()
            {
            }
        }
        internal sealed class CountForm
        {
            public App.ShiftListState.CountDialog dialog;
            public App.ShiftListState.ShiftId shift;
            public App.ShiftListState owner;
            public NumericUpDown amount;
            public CountForm()
            {
            }
            /// <summary>
            /// CloseShift runs through app.Commit. Only when Commit returns true is the dialog
            /// closed and the shift page rebuilt; otherwise the dialog stays open with the entered
            /// amount.
            /// </summary>
            public void Save()
            {
                if(owner.app.Commit(new Action(CloseShift)))
                {
                    dialog.d.Close();
                    owner.app.ShiftPage();
                }
            }
            /// <summary>
            /// The counted amount is read from the control at commit time, not when the dialog was
            /// built.
            /// </summary>
            public void CloseShift() => owner.app.data.CloseShift(shift.id,amount.Value);
        }
    }
    private sealed class ShiftCashMatch
    {
        public App.ShiftListState owner;
        public CashShift s;
        public ShiftCashMatch()
        {
        }
        /// <summary>
        /// Predicate pairing a finance card with the shift's cash account by Id.
        /// </summary>
        public bool Matches(FinanceCard x) => x.Id==s.CashAccount;
    }
    private sealed class OpenShiftDialog
    {
        public Form d;
        public OpenShiftDialog()
        {
        }
    }
    private sealed class OpenShiftForm
    {
        public App.OpenShiftDialog dialog;
        public ComboBox cash;
        public NumericUpDown amount;
        public App app;
        public OpenShiftForm()
        {
        }
        /// <summary>
        /// Same commit-then-close pattern as the count dialog: the dialog closes and the page
        /// refreshes only when Commit returns true.
        /// </summary>
        public void Save()
        {
            if(app.Commit(new Action(OpenShift)))
            {
                dialog.d.Close();
                app.ShiftPage();
            }
        }
        public void OpenShift()
        {
            // The operator name is "Yerel kullanıcı" when there is no remote connection, otherwise
            // the remote's Name. The cash account key comes from the combo box through app.Key.
            app.data.OpenShift(app.remote==null?"Yerel kullanıcı":app.remote.Name,app.Key(cash),amount.Value);
        }
    }
    private sealed class CsvRow
    {
        public DataGridViewRow row;
        public CsvRow()
        {
        }
        /// <summary>
        /// Uses the cell's FormattedValue, the text the grid displays, rather than its raw value.
        /// Convert.ToString turns a null into an empty string before CsvFormat.Cell escapes it.
        /// </summary>
        public string Cell(DataGridViewColumn x) => CsvFormat.Cell(Convert.ToString(row.Cells[x.Index].FormattedValue));
    }
    private sealed class PortalContext
    {
        public App app;
        public string service;
        public PortalContext()
        {
        }
    }
    private sealed class PortalDialog
    {
        public Form dialog;
        public PortalDialog()
        {
        }
    }
    private sealed class PortalForm
    {
        public App.PortalDialog window;
        public App.PortalContext context;
        public TextBox note;
        public NumericUpDown hours;
        public TextBox password;
        public TextBox mfa;
        public Label status;
        public TextBox link;
        public TextBox pin;
        /// <summary>
        /// working blocks overlapping portal calls; lastError keeps the most recent failure message
        /// for Help.
        /// </summary>
        public bool working;
        public string lastError;
        /// <summary>
        /// Create, Update and Revoke go through this delegate rather than calling Run directly.
        /// </summary>
        public Action<string> run;
        public PortalForm()
        {
        }
        /// <summary>
        /// Runs as async void, so every exception is caught inside. The confirmation text depends
        /// on op, and any op other than create or update gets the revoke wording. The request is
        /// built from the text boxes on the UI thread, sent with Task.Run, and after the await the
        /// dialog is checked before any control is touched.
        /// </summary>
        public async void Run(string op)
        {
            // working is set only after the user confirms, so this check stops a second request
            // while one is being awaited.
            if(working) return;
            if(MessageBox.Show(
              op=="portal-create" ? "Seçili servisin açık bilgileri paylaşılacak. Varsa önceki bağlantı geçersiz olacak. Onaylıyor musunuz?" :
              op=="portal-update" ? "Güncel durum ve yazdığınız açık açıklama müşteriye gösterilecek. Onaylıyor musunuz?" :
              "Müşterinin bu servise ait bağlantısı iptal edilecek. Onaylıyor musunuz?",
              "Paylaşımı kontrol edin",
              MessageBoxButtons.YesNo)!=DialogResult.Yes)
                return;
            working=true;
            lastError="";
            try
            {
                App.PortalForm.PortalCall call=new App.PortalForm.PortalCall();
                call.form=this;
                call.window=window;
                call.context=context;
                status.Text="Portal işlemi sürüyor…";
                ApiRequest request=new ApiRequest();
                request.Op=op;
                request.ServiceId=context.service;
                request.Password=password.Text;
                request.MfaCode=mfa.Text;
                PortalCommand command=new PortalCommand();
                command.Note=note.Text;
                // The cast to int drops any fractional hours.
                command.Hours=(int)hours.Value;
                request.Portal=command;
                call.command=request;
                PortalResult result=await Task.Run<PortalResult>(new Func<PortalResult>(call.Send));
                // If the window closed during the call the result is discarded; finally still
                // resets working.
                if(window.dialog.IsDisposed) return;
                if(op=="portal-create")
                {
                    link.Text=result.Link;
                    // The PIN is shown only in this response, which is why the status text asks
                    // for a new link if it is lost.
                    pin.Text=result.Pin;
                    status.Text="Bağlantı hazır. Bitiş (UTC): "+result.ExpiresUtc+". Kodu bağlantıdan ayrı iletin. Kod sonradan alınamaz; kaybolursa yeni bağlantı oluşturun.";
                }
                else
                {
                    status.Text=op=="portal-update" ? "Güncel durum paylaşıldı. Müşteri ekranında son paylaşım zamanı görünür." : "Bağlantı iptal edildi.";
                    if(op=="portal-revoke")
                    {
                        link.Clear();
                        pin.Clear();
                    }
                }
                // The MFA code is cleared only after success; on failure it stays so it can be
                // retried.
                mfa.Clear();
            }
            catch(Exception ex)
            {
                // Errors arriving after the dialog closed are dropped without any message.
                if(!window.dialog.IsDisposed)
                {
                    lastError=ex.Message;
                    status.Text=ex.Message;
                }
            }
            finally
            {
                working=false;
            }
        }
        public void Create()
        {
            run("portal-create");
        }
        public void Update()
        {
            run("portal-update");
        }
        public void Revoke()
        {
            run("portal-revoke");
        }
        /// <summary>
        /// Ignored while a call is running. With no recorded error it opens the guided help topic;
        /// otherwise it explains the last error.
        /// </summary>
        public void Help()
        {
            if(working)return;
            if(lastError.Length==0) context.app.GuidedHelpFor("PORTAL-01");
            else context.app.ShowOperationProblem(lastError,"Müşteri takibi için yardım",false);
        }
        /// <summary>
        /// Empty text is skipped because Clipboard.SetText throws on an empty string.
        /// </summary>
        public void CopyLink()
        {
            if(link.Text.Length>0) Clipboard.SetText(link.Text);
        }
        public void CopyPin()
        {
            if(pin.Text.Length>0) Clipboard.SetText(pin.Text);
        }
        internal sealed class PortalCall
        {
            public App.PortalForm form;
            public App.PortalDialog window;
            public App.PortalContext context;
            public ApiRequest command;
            public PortalCall()
            {
            }
            /// <summary>
            /// Runs on a worker thread and reads only command and context, not controls. Exceptions
            /// from Require travel back through the await into Run's catch.
            /// </summary>
            public PortalResult Send()
            {
                PortalResult a = context.app.remote.Require(command).Portal;
                return a;
            }
        }
    }
    private sealed class PortalSetupDialog
    {
        public Form d;
        public PortalSetupDialog()
        {
        }
    }
    private sealed class PortalSetupForm
    {
        public App.PortalSetupDialog dialog;
        public TextBox url;
        public TextBox key;
        public TextBox password;
        public TextBox mfa;
        public App app;
        public PortalSetupForm()
        {
        }
        /// <summary>
        /// Sends the configure request synchronously on the UI thread, with the URL and key
        /// trimmed. The key box is cleared and the dialog closed only after success; on an
        /// exception the dialog stays open with its inputs.
        /// </summary>
        public void Save()
        {
            try
            {
                app.remote.Require(new ApiRequest{Op="portal-configure",Password=password.Text,MfaCode=mfa.Text,Portal=new PortalCommand{Url=url.Text.Trim(),ApiKey=key.Text.Trim()}});
                key.Clear();
                dialog.d.Close();
                MessageBox.Show("Portal ayarı kaydedildi. Henüz servis bilgisi gönderilmedi. Takip penceresini yeniden açıp seçili kaydı paylaşabilirsiniz.");
            }
            catch(Exception c)
            {
                app.ShowOperationProblem(c.Message,"İşlem için yardım",false);
            }
        }
    }
    private sealed class DailySummaryCard
    {
        public FlowLayoutPanel panel;
        public FlowLayoutPanel header;
        public Button eye;
        public Label label;
        public Button open;
        public Action size;
        public Action fill;
        public EventHandler resized;
        public System.Windows.Forms.Timer timer;
        public App app;
        public FlowLayoutPanel host;
        public DailySummaryCard()
        {
        }
        /// <summary>
        /// Width is the host's client width minus its padding and 25, clamped to 420..980. Example:
        /// a 1200-wide host with 20 horizontal padding gives 1155, clamped to 980; a 400-wide host
        /// gives 355, raised to 420. The label height is the measured word-wrapped text height plus
        /// 8.
        /// </summary>
        public void FitSize()
        {
            if(panel.IsDisposed) return;
            int a=Math.Max(420,Math.Min(980,host.ClientSize.Width-host.Padding.Horizontal-25));
            panel.Width=a;
            header.Width=label.Width=a-28;
            label.Height=TextRenderer.MeasureText(label.Text,label.Font,new Size(label.Width,int.MaxValue),TextFormatFlags.WordBreak).Height+8;
            panel.Height=header.Height+label.Height+open.Height+panel.Padding.Vertical+24;
        }
        public void Fill()
        {
            if(panel.IsDisposed) return;
            // The previous image is disposed only after the button stops referencing it.
            eye.Text=app.dailySummaryVisible?"Tutarları gizle":"Tutarları göster";
            eye.AccessibleName=app.dailySummaryVisible?"Bugünkü tutarları gizle":"Bugünkü tutarları göster";
            Image a=eye.Image;
            eye.Image=App.DailyEyeImage(app.dailySummaryVisible);
            if(a!=null)a.Dispose();
            // In hidden mode no report is built and no amounts are shown.
            if(!app.dailySummaryVisible)
            {
                label.Text="Tutarlar gizli. Görmek için göz düğmesine basın.";
                size();
            }
            else
            {
                try
                {
                    // The report is built for today. Any failure is shown in the label instead of
                    // propagating, and sizing runs in both cases.
                    DailyOverviewReport report=DailyOverview.Build(app.data,DateTime.Today,app.CurrentTradeRole,DateTime.Today);
                    var tr=System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
                    // Amounts always use Turkish N2 formatting with " TL", whatever the UI
                    // culture.
                    Func<decimal,string> m=x=>x.ToString("N2",tr)+" TL";
                    // Only accounts with an open shift are listed, joined by " · ".
                    // ShiftExpected.Value is read only after IsOpenShift confirmed HasValue, and
                    // an empty result omits the suffix.
                    string c=string.Join(" · ",report.CashAccounts.Where(IsOpenShift).Select(b=>b.Name+": "+m(b.ShiftExpected.Value)));
                    label.Text=
                        "BUGÜNKÜ DURUM · "+report.Business+" · "+report.Day.ToString("dd.MM.yyyy")+"\r\n"+
                        "Satış: "+m(report.Sales)+" · İade: "+m(report.Returns)+" · Açık veresiye: "+m(report.Credit)+"\r\n"+
                        "Bugünkü satışa nakit payı: "+m(report.CashSales)+" · Kart payı: "+m(report.CardSales)+"\r\n"+
                        "Kayıtlı kasa: "+m(report.CashBalance)+
                        (c.Length>0 ? " · Açık vardiya beklenen: "+c : "")+"\r\n"+
                        "Son yerel veri · "+DateTime.Now.ToString("HH:mm:ss")+" · Diğer bilgisayarlar için Yenile. Ciro kâr değildir.";
                }
                catch(Exception ex)
                {
                    label.Text="Günlük özet gösterilemedi: "+ex.Message;
                }
                size();
            }
        }
        public void HostResized(object s,EventArgs e)
        {
            size();
        }
        public void SummaryChanged(object s,EventArgs e)
        {
            fill();
        }
        /// <summary>
        /// Stops and disposes the timer, then unsubscribes from the app's summary event and the
        /// host's resize. After that, neither the event nor a resize reaches a disposed card, and
        /// the eye image is disposed too.
        /// </summary>
        public void Disposed(object s,EventArgs e)
        {
            timer.Stop();timer.Dispose();app.DailySummaryChanged-=fill;host.SizeChanged-=resized;
            if(eye.Image!=null)eye.Image.Dispose();
        }
        private static bool IsOpenShift(DailyCashAccount c) => c.ShiftExpected.HasValue && !c.ShiftClosed;
    }
    private sealed partial class DailyReportView
    {
        public FlowLayoutPanel f;
        public TabPage dailyTab;
        public TurkishDateTimePicker date;
        public Label status;
        public TextBox text;
        public DataGridView grid;
        public Button print;
        public Button save;
        public Action render;
        public App app;
        public DailyReportView()
        {
        }
        public void Print()
        {
            // Passes the report text as shown to the document window, with no second argument.
            app.DocumentWindow(text.Text,null);
        }
        /// <summary>
        /// The default file name comes from the selected date in yyyyMMdd form. The text is written
        /// as UTF-8 with a byte order mark, and the dialog is disposed in finally.
        /// </summary>
        public void Save()
        {
            SaveFileDialog a;
            a=new SaveFileDialog();
            a.Filter="Günlük rapor|*.txt";
            a.FileName="Gunluk-Rapor-"+date.Value.ToString("yyyyMMdd")+".txt";
            try
            {
                if(a.ShowDialog(app)==DialogResult.OK) File.WriteAllText(a.FileName,text.Text,new UTF8Encoding(true));
            }
            finally
            {
                if(a!=null) a.Dispose();
            }
        }
    }
}
