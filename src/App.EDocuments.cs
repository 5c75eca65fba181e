/*
 * Builds the e-document screens and the dialogs they open, and returns handler delegates for
 * fixed-asset and document-history grids. EDocumentPage lists the local drafts in data.EDocuments
 * and opens editors for them; every editor saves through Commit and then rebuilds EDocumentPage so
 * the grid shows the saved state. EDeliveryServerPage fetches one snapshot of delivery records
 * from the remote server, shows them filtered by provider, and enables operation buttons from each
 * record's State and CancelState. After each successful remote call it rebuilds itself to fetch a
 * new snapshot. The handler factories read the grid's current row when clicked, not when created.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

internal partial class App : Form
{
    /// <summary>
    /// Hands back two handlers through out parameters for the caller to wire up. The statement
    /// handler shows errors, including a party that can't be found, in a message box instead of
    /// letting them propagate.
    /// </summary>
    void DocumentHistoryActions(DataGridView g, DocumentHistoryResult h, out Action export, out Action statement)
    {
        export = () => ExportGrid(g, "belge-islem-gecmisi");
        statement = () =>
        {
            try
            {
                // Remote data is reloaded before the lookup so that a party recorded on another
                // station since the last load can be found.
                if (remote != null) LoadRemote();
                // h.Party is compared with both Id and Name. If several parties share that name,
                // the first one in list order is used.
                PartyCard party = data.Parties.FirstOrDefault(x => x.Id == h.Party || x.Name == h.Party);
                if (party == null) throw new InvalidOperationException("İlgili cari güncel kayıtlarda bulunamadı.");
                PartyStatement(party);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Cari ekstresi"); }
        };
    }

    /// <summary>
    /// Only subscribes to the panel's events; fit is not run here, so the first resize applies the
    /// sizes. Width is the client width minus horizontal padding minus 30, with a floor of 250. For
    /// example, 900 − 20 − 30 gives 850, while a 200-pixel client still gives 250. Labels get that
    /// width with height 0, so they wrap instead of widening the page.
    /// </summary>
    void FitGridPage(FlowLayoutPanel page, DataGridView grid)
    {
        Action fit = () =>
        {
            int w = Math.Max(250, page.ClientSize.Width - page.Padding.Horizontal - 30);
            grid.Width = w;
            foreach (Label l in page.Controls.OfType<Label>()) l.MaximumSize = new Size(w, 0);
            page.PerformLayout();
        };
        page.Resize += delegate { fit(); };
        // Every layout pass clears AutoScrollMinSize, so the scroll extent follows the child
        // controls and not an earlier minimum.
        page.Layout += delegate { page.AutoScrollMinSize = Size.Empty; };
    }

    /// <summary>
    /// Without e-document admin rights it returns at once. With no remote session it shows the
    /// local infrastructure page instead. The info fetched here is captured by every closure below,
    /// so the page works on that snapshot until it is rebuilt.
    /// </summary>
    void EDeliveryServerPage()
    {
        if (!EDocumentAdmin()) return;
        // Without a server the queue runs locally in the demo (EDeliveryInfrastructurePage).
        if (remote == null) { EDeliveryInfrastructurePage(); return; }
        EDeliveryServiceInfo info;
        // If the fetch fails, the method returns before Page is called, so the current page stays
        // on screen.
        try { info = remote.Require(new ApiRequest { Op = "edoc-info" }).DeliveryInfo; }
        catch (Exception ex) { ShowOperationProblem(ex.Message, "E-belge kuyruğu", false); return; }
        FlowLayoutPanel f = Page("E-belge gönderim kuyruğu");
        // The provider list combines the providers the server advertises with the provider ids
        // found on records, drops nulls and removes duplicates. A record whose provider is no
        // longer advertised can therefore still be filtered. A null Providers array counts as
        // empty.
        ComboBox provider = Select(f, "Sağlayıcı", (info.Providers ?? new string[0]).Concat(info.Records.Select(x => x.ProviderId)).Where(x => x != null).Distinct().ToArray());
        TextBox series = Field(f, "Seri", "");
        // The year range is 2000–2099 and defaults to the current year. It is sent as EDYear when
        // a draft is queued.
        NumericUpDown year = new NumericUpDown { Minimum = 2000, Maximum = 2099, Value = DateTime.Today.Year };
        f.Controls.Add(year);
        // The row source yields nothing, so the grid starts empty; fill adds the rows from
        // info.Records.
        DataGridView grid = Grid(new[] { "Kimlik", "Belge", "Giden", "İptal", "Orijinal" }, w => Enumerable.Empty<object[]>());
        f.Controls.Add(grid);
        // Under Mono a row being added is current before its cells hold values: no match gives null.
        Func<EDeliveryRecord> selected = () => grid.CurrentRow == null ? null : info.Records.SingleOrDefault(x => x.Id == Convert.ToString(grid.CurrentRow.Cells[0].Value));
        FlowLayoutPanel bar = new FlowLayoutPanel { AutoSize = true };
        f.Controls.Add(bar);
        // operation and updateActions are declared first so that handlers subscribed earlier can
        // call them once they are assigned further down.
        Action<string> operation = null;
        Action fill = delegate
        {
            grid.Rows.Clear();
            // With no provider selected, every record is shown. Otherwise the grid shows records
            // of the selected provider plus records with no provider. The last column shows
            // "Alınmadı" while OriginalBase64 is null.
            foreach (EDeliveryRecord x in info.Records.Where(y => provider.SelectedIndex < 0 || y.ProviderId == null || y.ProviderId == provider.Text)) grid.Rows.Add(x.Id, x.Document, DeliveryLabel(x.State), DeliveryLabel(x.CancelState), x.OriginalBase64 == null ? "Alınmadı" : "Alındı");
        };
        provider.SelectedIndexChanged += delegate { fill(); };
        Action updateActions = null;
        grid.SelectionChanged += delegate { updateActions(); };
        // Sends the operation for the selected record, with the provider text and the record Id as
        // EDJob. If no record is selected, it does nothing.
        operation = (op) =>
        {
            EDeliveryRecord r = selected();
            if (r == null) return;
            try
            {
                ApiRequest req = new ApiRequest { Op = op, EDProvider = provider.Text, EDJob = r.Id };
                // Only the post-acceptance cancel needs a reason, so only that operation goes
                // through a dialog. Every other operation is sent directly.
                if (op == "edoc-cancel")
                {
                    using (Form d = Editor("Resmî iptal talebi"))
                    {
                        FlowLayoutPanel p = Flow(d, true);
                        TextBox reason = Field(p, "İptal gerekçesi", "");
                        p.Controls.Add(L("", 10));
                        p.Controls.Add(Btn("Talebi planla", delegate
                        {
                            req.EDReason = reason.Text.Trim();
                            // An empty or whitespace-only reason does nothing and leaves the
                            // dialog open for input.
                            if (req.EDReason.Length == 0) return;
                            // On failure the dialog stays open so the user can correct the reason
                            // and submit again. It closes only after the server accepts the
                            // request.
                            try { remote.Require(req); d.Close(); }
                            catch (Exception ex) { ShowOperationProblem(ex.Message, "E-belge işlemi", false); }
                        }, false));
                        FitElectronicEditor(p); d.ShowDialog(this);
                    }
                }
                else remote.Require(req);
                // The page is rebuilt to fetch new delivery info. For a cancel, this happens after
                // the dialog closes, whether or not the request was sent.
                EDeliveryServerPage();
            }
            catch (Exception ex) { ShowOperationProblem(ex.Message, "E-belge işlemi", false); }
        };
        // Needs a selected provider. It sends the admin password, the two-step code and the
        // provider secret in one request. After success the secret and password boxes are cleared
        // before the dialog closes.
        Action credentials = delegate
        {
            if (provider.SelectedIndex < 0) return;
            using (Form d = Editor("E-belge erişim bilgileri"))
            {
                FlowLayoutPanel p = Flow(d, true);
                TextBox own = Field(p, "Yönetici parolanız", "");
                own.UseSystemPasswordChar = true;
                TextBox factor = Field(p, "İki aşamalı doğrulama kodu (açıksa)", "");
                TextBox secret = Field(p, "Sağlayıcı API erişim bilgisi", "");
                secret.UseSystemPasswordChar = true;
                p.Controls.Add(L("", 10));
                p.Controls.Add(Btn("Sunucuda şifreli kaydet", delegate
                {
                    try
                    {
                        remote.Require(new ApiRequest { Op = "edoc-credential", EDProvider = provider.Text, Password = own.Text, MfaCode = factor.Text, EDSecret = secret.Text });
                        secret.Clear();
                        own.Clear();
                        d.Close();
                    }
                    catch (Exception ex) { ShowOperationProblem(ex.Message, "Erişim bilgisi", false); }
                }, false));
                FitElectronicEditor(p); d.ShowDialog(this);
            }
        };
        // Offers only local drafts whose State is "Hazır". The series text is trimmed and
        // upper-cased, and the year comes from the year picker.
        Action prepare = delegate
        {
            if (provider.SelectedIndex < 0) return;
            EDocumentRecord[] ready = data.EDocuments.Where(x => x.State == "Hazır").ToArray();
            if (ready.Length == 0) { MessageBox.Show("Önce hazırlık merkezinde hazır taslak oluşturun."); return; }
            using (Form d = Editor("Hazır belge seç"))
            {
                FlowLayoutPanel p = Flow(d, true);
                // The combo items are in the same order as ready, so pick.SelectedIndex indexes
                // straight into ready when the draft is submitted.
                ComboBox pick = Select(p, "Taslak", ready.Select(x => x.Kind + " / " + x.SourceType + " / " + x.Source + " / " + x.Id).ToArray());
                p.Controls.Add(Btn("Kuyruğa al", delegate
                {
                    try
                    {
                        remote.Require(new ApiRequest { Op = "edoc-prepare", EDProvider = provider.Text, EDDocument = ready[pick.SelectedIndex].Id, EDSeries = series.Text.Trim().ToUpperInvariant(), EDYear = (int)year.Value });
                        d.Close();
                        EDeliveryServerPage();
                    }
                    catch (Exception ex) { ShowOperationProblem(ex.Message, "Kuyruk", false); }
                }, false));
                FitElectronicEditor(p); d.ShowDialog(this);
            }
        };
        Button access = Btn("E-belge erişim bilgileri", credentials, false); access.Dock = DockStyle.None; bar.Controls.Add(access);
        Button queue = Btn("Hazır belgeyi kuyruğa al", prepare, false); queue.Dock = DockStyle.None; bar.Controls.Add(queue);
        // Each button's Tag holds its operation name. updateActions uses that tag to decide
        // whether the button is enabled.
        foreach (string[] action in new[]
        {
            new[] { "edoc-send", "Resmî göndermeyi planla" },
            new[] { "edoc-query", "Sonucu resmî servisten sorgula" },
            new[] { "edoc-withdraw", "Kabul öncesi resmî iptali dene" },
            new[] { "edoc-cancel", "Kabul sonrası iptal talebi planla" },
            new[] { "edoc-cancel-query", "İptal sonucunu sorgula" },
            new[] { "edoc-archive", "Zaman damgalı arşiv planla" }
        })
        {
            // op is copied into a loop-local variable so each button's closure sends its own
            // operation.
            string op = action[0];
            Button b = Btn(action[1], delegate { operation(op); }, false); b.Tag = op; b.Dock = DockStyle.None; bar.Controls.Add(b);
        }
        Button exportLocal = Btn("Özgün dosyayı bilgisayarıma aktar", delegate
        {
            EDeliveryRecord r = selected();
            if (r == null || r.OriginalBase64 == null) { MessageBox.Show("Önce özgün dosyayı arşive alın, ardından Yenile seçin."); return; }
            // The file name uses the first 12 characters of the record Id. The Base64 original is
            // decoded and written as raw bytes.
            using (SaveFileDialog save = new SaveFileDialog { FileName = "belge-orijinal-" + r.Id.Substring(0, 12) + ".bin", Filter = "Özgün sağlayıcı dosyası|*.bin|Tüm dosyalar|*.*" })
                if (save.ShowDialog(this) == DialogResult.OK) File.WriteAllBytes(save.FileName, Convert.FromBase64String(r.OriginalBase64));
        }, false); exportLocal.Tag = "local-export"; exportLocal.Dock = DockStyle.None; bar.Controls.Add(exportLocal);
        // The access and queue buttons have no string Tag, so their state is left alone.
        // local-export needs only a record with an original. Every other button also needs a
        // selected provider. For example, a record with State "Accepted", CancelState "None" and
        // no original enables cancel and archive, while send, withdraw and query stay disabled.
        updateActions = delegate
        {
            EDeliveryRecord r = selected();
            foreach (Button b in bar.Controls.OfType<Button>().Where(x => x.Tag is string))
            {
                string t = (string)b.Tag;
                if (t == "local-export") { b.Enabled = r != null && r.OriginalBase64 != null; continue; }
                bool ready = provider.SelectedIndex >= 0 && r != null;
                // Send and withdraw are offered only while the record is still "Queued". Query is
                // offered while the outcome is "Sending", "Unknown" or "Pending".
                if (t == "edoc-send" || t == "edoc-withdraw") b.Enabled = ready && r.State == "Queued";
                else if (t == "edoc-query") b.Enabled = ready && new[] { "Sending", "Unknown", "Pending" }.Contains(r.State);
                else if (t == "edoc-cancel") b.Enabled = ready && r.State == "Accepted" && r.CancelState == "None";
                else if (t == "edoc-cancel-query") b.Enabled = ready && new[] { "Sending", "Unknown", "Pending" }.Contains(r.CancelState);
                else if (t == "edoc-archive") b.Enabled = ready && r.State == "Accepted" && r.OriginalBase64 == null;
            }
        };
        // Uses the same 250-pixel floor as FitGridPage, but also caps the button bar so its
        // buttons wrap.
        Action fit = () =>
        {
            int w = Math.Max(250, f.ClientSize.Width - f.Padding.Horizontal - 30);
            grid.Width = w; bar.MaximumSize = new Size(w, 0);
            foreach (Label l in f.Controls.OfType<Label>()) l.MaximumSize = new Size(w, 0);
            bar.PerformLayout(); f.PerformLayout();
        };
        // fill runs before updateActions, so the initial button states use the first selected row;
        // fit runs last once the content is in place.
        f.Resize += delegate { fit(); }; fill(); updateActions(); fit();
    }

    /// <summary>
    /// Every state-changing button commits and then rebuilds this page. If Commit returns false,
    /// the page is left as it is.
    /// </summary>
    void EDocumentPage()
    {
        if (!EDocumentAdmin()) return;
        FlowLayoutPanel f = Page("Resmî e-belge kuyruğu"); f.Controls.Add(L("Oluştur, eksik/kilitli belgeyi düzelt, taslak doğrula, XML önizle, kuyruğa al", 10));
        FlowLayoutPanel top = new FlowLayoutPanel { AutoSize = true }; f.Controls.Add(top);
        Button settings = Btn("E-belge hazırlık verisi", EDocumentSettingsEditor, false); settings.Dock = DockStyle.None; top.Controls.Add(settings);
        Button create = Btn("Satış belgesinden taslak oluştur", EDocumentDraftEditor, false); create.Dock = DockStyle.None; top.Controls.Add(create);
        Button send = Btn("Kuyruğa al/yeniden dene", EDeliveryServerPage, false); send.Dock = DockStyle.None; top.Controls.Add(send);
        Button local = Btn("Yerel gönderim altyapısı", EDeliveryInfrastructurePage, false); local.Dock = DockStyle.None; top.Controls.Add(local);
        // The draft grid has Id, kind, source and state columns, and its rows come from the
        // projection over w's EDocuments.
        DataGridView grid = Grid(new[] { "Kimlik", "Tür", "Kaynak", "Durum" }, w => w.EDocuments.Select(x => new object[] { x.Id, x.Kind, x.Source, x.State }));
        f.Controls.Add(grid);
        // The draft is found by the Id in column 0, so sorting the grid does not break selection.
        // It returns null when there is no current row or no match.
        Func<EDocumentRecord> selected = () => grid.CurrentRow == null ? null : data.EDocuments.FirstOrDefault(x => x.Id == Convert.ToString(grid.CurrentRow.Cells[0].Value));
        // History is listed newest first, with UTC times converted to local time for display.
        DataGridView history = Grid(new[] { "Zaman", "İşlem", "Belge", "Kullanıcı" }, w => w.EDocumentHistory.OrderByDescending(x => x.Utc).Select(x => new object[] { x.Utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), x.Action, x.Document, x.Actor }));
        f.Controls.Add(history);
        Button preview = Btn("Belge ön kontrol", delegate
        {
            EDocumentRecord r = selected(); if (r == null) return;
            MessageBox.Show(BusinessData.EDocumentPreview(r), "E-belge ön kontrol");
        }, false); top.Controls.Add(preview);
        Button payment = Btn("İmzasız UBL XML hazırla", delegate
        {
            EDocumentRecord r = selected();
            if (r != null) UblPreparationEditor(r);
        }, false); top.Controls.Add(payment);
        Button shipment = Btn("Sevk / adres / zaman düzenle", delegate
        {
            EDocumentRecord r = selected(); if (r == null) return;
            EDocumentShipmentEditor(r.Id);
        }, false); top.Controls.Add(shipment);
        // This button only ever sets the state to "Hazır".
        Button ready = Btn("Hazır/Bekliyor", delegate
        {
            EDocumentRecord r = selected(); if (r == null) return;
            if (!Commit(delegate { data.SetEDocumentState(r.Id, "Hazır"); })) return; EDocumentPage();
        }, false); top.Controls.Add(ready);
        Button cancel = Btn("Taslağı iptal et", delegate
        {
            EDocumentRecord r = selected(); if (r == null) return;
            // After confirmation, only the local draft is set to "Vazgeçildi"; the prompt itself
            // says sales and stock are unchanged.
            if (MessageBox.Show("Yalnız bu hazırlık taslağı kapatılır; satış/stok değişmez. Resmî fatura iptali yapılmaz.", "Taslak", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            if (!Commit(delegate { data.SetEDocumentState(r.Id, "Vazgeçildi"); })) return; EDocumentPage();
        }, false); top.Controls.Add(cancel);
        Button export = Btn("XML önizlemesi dışa aktar", delegate
        {
            EDocumentRecord r = selected(); if (r == null) return;
            // The file name starts with "RESMI-DEGIL-" followed by the Id. The text is written
            // with Encoding.UTF8, which puts a byte-order mark at the start of the file.
            using (SaveFileDialog save = new SaveFileDialog { Filter = "Hazırlık XML|*.xml", FileName = "RESMI-DEGIL-" + r.Id + ".xml" })
                if (save.ShowDialog(this) == DialogResult.OK) File.WriteAllText(save.FileName, BusinessData.EDocumentExport(r), Encoding.UTF8);
        }, false); top.Controls.Add(export);
        // Uses a 240-pixel floor. The top bar gets a fixed width so its buttons wrap onto more
        // rows.
        Action refit = () =>
        {
            int width = Math.Max(240, f.ClientSize.Width - f.Padding.Horizontal - 30);
            grid.Width = width; history.Width = width; top.MaximumSize = new Size(width, 0); top.Width = width;
            foreach (Label l in f.Controls.OfType<Label>()) l.MaximumSize = new Size(width, 0);
            top.PerformLayout();
        };
        f.Resize += delegate { refit(); }; refit();
    }

    /// <summary>
    /// The fields start from the current settings. Saving replaces the whole settings object with
    /// the trimmed values, then closes the dialog and rebuilds the page.
    /// </summary>
    void EDocumentSettingsEditor()
    {
        Form d = Editor("E-belge hazırlık verisi"); FlowLayoutPanel p = Flow(d, true);
        TextBox name = Field(p, "Şirket/soyadı unvanı", data.EDocumentSettings.LegalName); TextBox tax = Field(p, "Vergi/TCKN", data.EDocumentSettings.TaxNumber); TextBox office = Field(p, "Vergi dairesi", data.EDocumentSettings.TaxOffice); TextBox address = Field(p, "Adres", data.EDocumentSettings.Address); TextBox city = Field(p, "İl", data.EDocumentSettings.City); TextBox district = Field(p, "İlçe", data.EDocumentSettings.District); TextBox given = Field(p, "Adı", data.EDocumentSettings.GivenName); TextBox family = Field(p, "Soyadı", data.EDocumentSettings.FamilyName); TextBox provider = Field(p, "Entegratör", data.EDocumentSettings.ProviderName);
        p.Controls.Add(Btn("Kaydet", delegate
        {
            if (!Commit(delegate { data.EDocumentSettings = new EDocumentSettings { GivenName = given.Text.Trim(), FamilyName = family.Text.Trim(), LegalName = name.Text.Trim(), TaxNumber = tax.Text.Trim(), TaxOffice = office.Text.Trim(), Address = address.Text.Trim(), City = city.Text.Trim(), District = district.Text.Trim(), ProviderName = provider.Text.Trim() }; })) return;
            d.Close(); EDocumentPage();
        }, false));
        d.ShowDialog(this);
    }

    void EDocumentDraftEditor()
    {
        EDocumentNew();
    }

    /// <summary>
    /// src only fills the form when it opens. On save, the record is looked up again by id inside
    /// Commit, and that instance is changed. Single throws if the id is not present.
    /// </summary>
    void EDocumentShipmentEditor(string id)
    {
        EDocumentRecord src = data.EDocuments.Single(x => x.Id == id);
        Form d = Editor("Sevk şartı oluştur / düzelt"); FlowLayoutPanel p = Flow(d, true);
        // The warning text tells the user this edit does not apply to queued, sent or officially
        // cancelled documents.
        Label warning = L("Kuyruk, resmî gönderim veya resmî iptal sonuçlanmış belgerde EONAYFAT/EONAYSEKLI şartı gerektiğinden bu düzenleme yapılmaz; yeni taslak kullanın.", 9); warning.ForeColor = Color.Firebrick; p.Controls.Add(warning);
        TextBox address = Field(p, "Sevk adresi", src.ShipmentAddress);
        TextBox vehicle = Field(p, "Araç plakası", src.Vehicle);
        TextBox driver = Field(p, "Sürücü adı soyadı", src.Driver);
        TextBox given = Field(p, "Alıcı adı soyadı", src.BuyerGivenName);
        TextBox family = Field(p, "Alıcı soyadı", src.BuyerFamilyName);
        UblDraftMetadata ubl = src.Ubl ?? new UblDraftMetadata();
        // The profile options depend on Kind: "e-Fatura" allows TEMELFATURA or TICARIFATURA,
        // "e-Arşiv" allows EARSIVFATURA, and any other kind allows TEMELIRSALIYE. A stored profile
        // is selected again only if it is among those options.
        ComboBox profile = Select(p, "Profil", src.Kind == "e-Fatura" ? new[] { "TEMELFATURA", "TICARIFATURA" } : new[] { src.Kind == "e-Arşiv" ? "EARSIVFATURA" : "TEMELIRSALIYE" }); if (profile.Items.Contains(ubl.Profile)) profile.SelectedItem = ubl.Profile;
        // A stored invoice type is kept. Otherwise it is "IADE" when the source type is "Alış
        // iadesi", and "SATIS" in every other case.
        ComboBox invoiceType = Select(p, "Tür", new[] { "SATIS", "ISTISNA", "IADE" }); invoiceType.SelectedItem = string.IsNullOrEmpty(ubl.InvoiceType) ? (src.SourceType == "Alış iadesi" ? "IADE" : "SATIS") : ubl.InvoiceType;
        // default(DateTime) means no issue date has been set, so today is offered instead.
        DateTimePicker issued = DatePick(p, "Düzenlenme tarihi", ubl.IssueDate == default(DateTime) ? DateTime.Today : ubl.IssueDate);
        TextBox reference = Field(p, "Sevk talebi/sipariş no (iadede asıl fatura no)", ubl.ReferenceNumber);
        TextBox referenceDate = Field(p, "Sipariş / asıl fatura tarihi (yyyy-MM-dd)", ubl.ReferenceDate);
        TextBox driverFirst = Field(p, "Sürücü adı", ubl.DriverFirstName);
        TextBox driverLast = Field(p, "Sürücü soyadı", ubl.DriverLastName);
        TextBox driverId = Field(p, "Sürücü kimlik no", ubl.DriverIdentity);
        TextBox note = Field(p, "Belge notu", src.Note);
        TextBox zeroCode = Field(p, "141 / 152 kod", src.ZeroTaxCode);
        TextBox zeroReason = Field(p, "141 / 152 açıklama", src.ZeroTaxReason);
        // The stored shipment time is UTC and is shown in local time. An unset value shows the
        // current time with the checkbox unchecked.
        DateTimePicker time = DatePick(p, "Sevk / irsaliye zamanı", src.ShipmentUtc == default(DateTime) ? DateTime.Now : src.ShipmentUtc.ToLocalTime());
        time.ShowCheckBox = true; time.Checked = src.ShipmentUtc != default(DateTime);
        p.Controls.Add(Btn("Sevk bilgisini kaydet", delegate
        {
            if (!Commit(delegate
            {
                EDocumentRecord doc = data.EDocuments.Single(x => x.Id == id);
                doc.ShipmentAddress = address.Text.Trim();
                doc.Vehicle = vehicle.Text.Trim();
                doc.Driver = driver.Text.Trim();
                // A new metadata object with Format 1 replaces src.Ubl rather than editing the old
                // one.
                doc.Ubl = new UblDraftMetadata { Format = 1, Profile = profile.Text, InvoiceType = invoiceType.Text, IssueDate = issued.Value, ReferenceNumber = reference.Text.Trim(), ReferenceDate = referenceDate.Text.Trim(), DriverFirstName = driverFirst.Text.Trim(), DriverLastName = driverLast.Text.Trim(), DriverIdentity = driverId.Text.Trim() };
                doc.BuyerGivenName = given.Text.Trim();
                doc.BuyerFamilyName = family.Text.Trim();
                doc.Note = note.Text.Trim();
                doc.ZeroTaxCode = zeroCode.Text.Trim();
                doc.ZeroTaxReason = zeroReason.Text.Trim();
                // An unchecked picker stores default(DateTime), meaning no shipment time. A
                // checked picker is converted back to UTC.
                doc.ShipmentUtc = time.Checked ? time.Value.ToUniversalTime() : default(DateTime);
            })) return;
            d.Close(); EDocumentPage();
        }, false));
        d.ShowDialog(this);
    }

    /// <summary>
    /// Each handler reads the asset Id from column 0 of the current row when clicked. Each
    /// successful change reloads FixedAssetsPage.
    /// </summary>
    void FixedAssetActions(DataGridView g, out Action depreciate, out Action cancelDepreciation, out Action cancelAsset, out Action export)
    {
        depreciate = delegate
        {
            if (g.CurrentRow == null) return;
            if (Commit(delegate { data.DepreciateAsset((string)g.CurrentRow.Cells[0].Value); })) FixedAssetsPage();
        };
        cancelDepreciation = delegate
        {
            if (g.CurrentRow == null) return;
            string id = (string)g.CurrentRow.Cells[0].Value;
            // Only vouchers for this asset that have AssetPeriod ≥ 0 and are not cancelled are
            // considered, and the highest period is taken. With periods 0, 1 and 2 where 2 is
            // already cancelled, period 1 is chosen. Repeated clicks therefore undo months from
            // the latest backwards.
            JournalVoucher v = data.Journals.Where(x => x.Asset == id && x.AssetPeriod >= 0 && !x.Cancelled).OrderByDescending(x => x.AssetPeriod).FirstOrDefault();
            if (v == null) { MessageBox.Show("İptal edilecek amortisman yok."); return; }
            if (MessageBox.Show("Son ayın amortisman fişi iptal edilsin mi?", "Amortisman", MessageBoxButtons.YesNo) == DialogResult.Yes && Commit(delegate { data.CancelJournal(v.Id); })) FixedAssetsPage();
        };
        cancelAsset = delegate
        {
            if (g.CurrentRow == null) return;
            // The prompt asks the user to cancel linked depreciation first; whether CancelAsset
            // enforces that is decided inside data.CancelAsset.
            if (MessageBox.Show("Edinim fişi ve demirbaş iptal edilecek. Önce bağlı amortismanları iptal edin.", "Demirbaş iptali", MessageBoxButtons.YesNo) == DialogResult.Yes && Commit(delegate { data.CancelAsset((string)g.CurrentRow.Cells[0].Value); })) FixedAssetsPage();
        };
        export = delegate { ExportGrid(g, "demirbaslar"); };
    }

    /// <summary>
    /// Returns the save handler without running it. Both dates are cut to their date part. The
    /// party key is passed only when the offset account is "320 Tedarikçi", and an empty
    /// cost-center key becomes null.
    /// </summary>
    Action FixedAssetAcquireSave(Form d, TextBox name, NumericUpDown cost, TurkishDateTimePicker acquired, TurkishDateTimePicker start, NumericUpDown months, ComboBox asset, ComboBox accumulated, ComboBox expense, ComboBox offset, ComboBox party, ComboBox center)
    {
        return delegate
        {
            if (!Commit(delegate { data.AcquireAsset(name.Text.Trim(), cost.Value, acquired.Value.Date, start.Value.Date, (int)months.Value, asset.Text, accumulated.Text, expense.Text, offset.Text, offset.Text == "320 Tedarikçi" ? Key(party) : null, string.IsNullOrEmpty(Key(center)) ? null : Key(center)); })) return;
            d.Close(); FixedAssetsPage();
        };
    }

    /// <summary>
    /// Returns a predicate that matches a finance card by Id equal to the ledger account's Id.
    /// </summary>
    static Func<FinanceCard, bool> SameCard(LedgerAccount x)
    {
        return c => c.Id == x.Id;
    }
}
