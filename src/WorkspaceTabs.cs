using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Linq;
using System.Security.Cryptography;
using System.Web;

public class VatChangeEvent
{
	private string id;
	private DateTime utc;
	private string actor;
	private string kind;
	private string target;
	private string before;
	private string after;
	
	public string Id
	{
		get { return id; }
		set { id = value; }
	}
	
	public DateTime Utc
	{
		get { return utc; }
		set { utc = value; }
	}
	
	public string Actor
	{
		get { return actor; }
		set { actor = value; }
	}
	
	public string Kind
	{
		get { return kind; }
		set { kind = value; }
	}
	
	public string Target
	{
		get { return target; }
		set { target = value; }
	}
	
	public string Before
	{
		get { return before; }
		set { before = value; }
	}
	
	public string After
	{
		get { return after; }
		set { after = value; }
	}
}

public class WorkspaceTabs : TabControl
{
    public Func<TabPage, bool> BeforeClose;
    public Action<TabPage> AfterClose;
    public Action AfterLastClosed;
    private TabPage contextPage;

    public static bool Pinned(TabPage page)
    {
        // Pinned status is decided by caption text alone, so renaming these tabs would make them
        // closable.
        return page.Text == "Başlangıç" || page.Text == "Çalışma masası";
    }

    public WorkspaceTabs()
    {
        DrawMode = TabDrawMode.OwnerDrawFixed;
        ShowToolTips = true;
        var menu = new ContextMenuStrip();
        var close = menu.Items.Add("Sekmeyi kapat (Ctrl+W)");
        close.Click += delegate { ClosePage(contextPage ?? SelectedTab); };
        // The close item is disabled when no tab was hit or the hit tab is pinned.
        menu.Opening += (s, e) => close.Enabled = contextPage != null && !Pinned(contextPage);
        ContextMenuStrip = menu;
        Disposed += (s, e) => menu.Dispose();
    }

    public Rectangle CloseBounds(TabPage page)
    {
        if (page == null || Pinned(page) || !TabPages.Contains(page)) return Rectangle.Empty;
        var rect = GetTabRect(TabPages.IndexOf(page));
        // The 22×22 close box sits 25 px from the tab's right edge, is vertically centred and kept
        // at least 2 px from the top. This must match the 25 px subtracted from the text width in
        // OnDrawItem.
        return new Rectangle(rect.Right - 25, rect.Top + Math.Max(2, (rect.Height - 22) / 2), 22, 22);
    }

    public bool ClosePage(TabPage page)
    {
        if (page == null || Pinned(page) || !TabPages.Contains(page)) return false;
        // BeforeClose returning false vetoes the close, for example when the user cancels an
        // unsaved-changes prompt.
        if (BeforeClose != null && !BeforeClose(page)) return false;
        var selected = SelectedTab;
        var index = TabPages.IndexOf(page);
        // Under Mono, removing the page that holds the focus throws in SelectedTab; the focus moves out first.
        if (page.ContainsFocus) Focus();
        TabPages.Remove(page);
        // The page is disposed before AfterClose runs, so handlers get a disposed page and may
        // only use it for identity or bookkeeping, not for its controls.
        page.Dispose();
        if (AfterClose != null) AfterClose(page);
        // Reselect the previously selected tab only if it still exists; otherwise keep the same
        // position, clamped to the new last index. Closing index 3 of 4 tabs leaves 3 tabs and
        // selects index 2.
        if (!ReferenceEquals(selected, page) && selected != null && TabPages.Contains(selected)) SelectedTab = selected;
        else if (TabCount > 0) SelectedIndex = Math.Min(index, TabCount - 1);
        if (TabCount == 0 && AfterLastClosed != null) AfterLastClosed();
        Invalidate();
        return true;
    }

    public bool CloseAt(Point point)
    {
        foreach (TabPage page in TabPages) if (CloseBounds(page).Contains(point)) return ClosePage(page);
        return false;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // The tab under the cursor is remembered so that the context menu acts on the clicked tab
        // rather than the selected one.
        contextPage = TabPages.Cast<TabPage>().FirstOrDefault(p => GetTabRect(TabPages.IndexOf(p)).Contains(e.Location));
        if (e.Button == MouseButtons.Left) CloseAt(e.Location);
        else if (e.Button == MouseButtons.Middle) ClosePage(contextPage);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Both Ctrl+W and Ctrl+F4 close the selected tab, and the key is consumed even when the
        // close is refused.
        if (keyData == (Keys.W | Keys.Control) || keyData == (Keys.F4 | Keys.Control)) { ClosePage(SelectedTab); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= TabCount) return;
        var page = TabPages[e.Index];
        bool selected = SelectedIndex == e.Index;
        using (var background = new SolidBrush(selected ? Color.White : Color.FromArgb(242, 244, 245)))
        {
            e.Graphics.FillRectangle(background, e.Bounds);
        }
        var textRect = e.Bounds;
        textRect.Inflate(-8, -2);
        if (!Pinned(page)) textRect.Width -= 25;
        TextRenderer.DrawText(e.Graphics, page.Text, Font, textRect, Color.FromArgb(30, 40, 61), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        if (!Pinned(page))
        {
            var close = CloseBounds(page);
            using (var pen = new Pen(Color.FromArgb(64, 76, 97), 1.6f))
            {
                e.Graphics.DrawLine(pen, close.Left + 7, close.Top + 7, close.Right - 7, close.Bottom - 7);
                e.Graphics.DrawLine(pen, close.Right - 7, close.Top + 7, close.Left + 7, close.Bottom - 7);
            }
        }
        if (Focused && selected) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(e.Bounds, -3, -3));
    }
}

public class WorkspacePage : TabPage
{
    /// <summary>
    /// The table holds controls weakly, so marking a control ignored does not keep it alive after
    /// disposal.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> ignored = new ConditionalWeakTable<Control, object>();
    private readonly Dictionary<Control, string> original = new Dictionary<Control, string>();
    private readonly HashSet<Control> tracked = new HashSet<Control>();

    public static void Ignore(Control control) { object ignored_value; if (!ignored.TryGetValue(control, out ignored_value)) ignored.Add(control, new object()); }

    public WorkspacePage(string caption) : base(caption)
    {
        Watch(this);
        ToolTipText = WorkspaceTabs.Pinned(this) ? caption : caption + " — × veya Ctrl+W ile kapat";
    }

    private static string Value(Control c)
    {
        var textBox = c as TextBoxBase;
        if (textBox != null) return textBox.ReadOnly ? null : textBox.Text;
        var numeric = c as NumericUpDown;
        if (numeric != null) return numeric.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var picker = c as DateTimePicker;
        if (picker != null) return picker.Value.Ticks.ToString();
        var combo = c as ComboBox;
        if (combo != null) return combo.Text;
        var check = c as CheckBox;
        if (check != null) return check.Checked.ToString();
        var grid = c as DataGridView;
        // Rows are joined with "|" and cells with "~", so the snapshot changes when any cell value
        // or the row count changes. The placeholder new row is skipped so that it alone never
        // marks the page dirty.
        if (grid != null && !grid.ReadOnly) return string.Join("|", grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => string.Join("~", r.Cells.Cast<DataGridViewCell>().Select(x => Convert.ToString(x.Value)))));
        return null;
    }
    private void Watch(Control c)
    {
        // HashSet.Add returns false for a control that is already watched, so handlers are never
        // attached twice when a control is re-added or reached again through ControlAdded.
        if (!tracked.Add(c)) return;
        c.ControlAdded += (s, e) => Watch(e.Control);
        // A control's baseline value is captured the first time it gains focus, so edits made in
        // code before that never count as draft changes. Read-only text boxes and unsupported
        // controls yield null and are never recorded.
        c.Enter += (s, e) => { object ignored_value; if (!ignored.TryGetValue(c, out ignored_value) && Value(c) != null && !original.ContainsKey(c)) original[c] = Value(c); };
        var grid = c as DataGridView;
        // Grid edits can begin without the grid's Enter firing first, so the baseline is also
        // captured when a cell edit starts. This path records grids even if they were passed to
        // Ignore, but HasDraftChanges filters them out.
        if (grid != null) grid.CellBeginEdit += (s, e) => { if (!original.ContainsKey(c)) original[c] = Value(c); };
        c.Disposed += (s, e) => { original.Remove(c); tracked.Remove(c); };
        foreach (Control child in c.Controls) Watch(child);
    }
    /// <summary>
    /// The page is dirty when any live, non-ignored control now differs from its captured baseline.
    /// Controls that were never focused have no baseline and never count.
    /// </summary>
    public bool HasDraftChanges { get { return original.Any(pair => { object ignored_value; return !pair.Key.IsDisposed && !ignored.TryGetValue(pair.Key, out ignored_value) && pair.Value != Value(pair.Key); }); } }
    /// <summary>
    /// Re-baselines only controls that already have a baseline, for example after a successful
    /// save.
    /// </summary>
    public void AcceptChanges() { foreach (var c in original.Keys.ToArray()) if (!c.IsDisposed) original[c] = Value(c); }
}

public interface IEDeliveryNumberedProvider : IEDeliveryProvider { bool NeedsLocalNumber { get; } string BuildNumberedPayload(EDocumentRecord document, string reservedNumber); }
public interface IEDeliveryProvider
{
    string Id { get; }
    bool Sandbox { get; }
    string BuildPayload(EDocumentRecord document);
    void ValidatePayload(string kind, string xml);
    EDeliveryResult Submit(string idempotencyKey, string kind, string xml, string credential);
    EDeliveryResult Query(string idempotencyKey, string remoteId, string credential);
    bool CanCancel(string remoteId, string credential);
    EDeliveryResult Cancel(string cancellationKey, string remoteId, string reason, string credential);
    EDeliveryResult QueryCancellation(string cancellationKey, string remoteId, string credential);
    byte[] DownloadOriginal(string remoteId, string credential);
}
public interface IEInvoiceTestProvider { bool IsTest { get; } EInvoiceReceipt Submit(string key, string immutablePayload); EInvoiceReceipt Find(string key); }
