/*
 * Tests e-document preparation against seeded BusinessData. They cover saving the business
 * identity, turning a recorded retail sale into a draft whose snapshot holds gross and VAT,
 * listing what blocks readiness, reserving a number, building the unsigned UBL invoice with an XSD
 * check against a package on disk, and moving documents through the local delivery queue. The
 * first class calls BusinessData, UblPreparation and the delivery classes directly. The second
 * drives the same jobs through the client's pages, registering each window's Answer handler before
 * the Do whose click opens it. The third works the server's queue page against an AccountServer
 * fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

// E-documents: settings, a draft from a sale, the check and readiness, the unsigned UBL XML with a
// reserved number and its schema check, and the local delivery queue, through the classes the
// e-document pages call.
public class EDocumentTests
{
    /// <summary>
    /// UBL basic components such as ID, ProfileID and PayableAmount live in this namespace, so the
    /// parsed invoice is searched with cbc + name; the root is checked by its local name only.
    /// </summary>
    static readonly XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>
    /// Records one retail sale under the given group for customer CR-001: two units at 150 with 20
    /// % tax included. The draft made from it therefore holds a gross of 300 and VAT of 300 - 300 /
    /// 1.2 = 50.
    /// </summary>
    static void Sell(BusinessData d, string group)
    {
        d.RetailSale(group, "CR-001", new List<CartLine> { new CartLine { Item = "ST-001", Qty = 2, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 300, 0, 300, false);
    }

    /// <summary>
    /// Fills the business identity and the customer's tax number, tax office and address fields
    /// that the readiness check asks for. It has to run before CreateEDocument, because the draft
    /// keeps what it sees at creation.
    /// </summary>
    static void Complete(BusinessData d)
    {
        d.EDocumentSettings = new EDocumentSettings { LegalName = "Deneme Ticaret Ltd.", TaxNumber = "9876543210", TaxOffice = "Kadıköy", Address = "Moda Cad. 1", City = "İstanbul", District = "Kadıköy" };
        // Single throws unless the seed holds exactly one party with this code, so a changed seed
        // fails here rather than later in the check.
        var p = d.Parties.Single(x => x.Id == "CR-001");
        p.TaxNumber = "1234567890"; p.TaxOffice = "Üsküdar"; p.Address = "Çarşı Sok. 5"; p.City = "İstanbul"; p.District = "Üsküdar";
    }

    /// <summary>
    /// Builds a draft that passes every check and marks it "Hazır". Complete runs before the sale
    /// and the draft so that the snapshot already carries the full identity and customer.
    /// </summary>
    static EDocumentRecord ReadyDraft(BusinessData d)
    {
        Complete(d); Sell(d, "G1");
        var doc = d.CreateEDocument("G1", "e-Fatura", "Satış");
        // SetEDocumentState refuses "Hazır" while EDocumentIssues still lists anything, so this
        // line also proves that the completed data leaves no issue.
        d.SetEDocumentState(doc.Id, "Hazır");
        return doc;
    }

    /// <summary>
    /// Each call makes a new folder under the temp path with a GUID in its name, so tests never
    /// share files; every caller deletes it recursively in a finally block.
    /// </summary>
    static string TempFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "sysanix-edoc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir); return dir;
    }

    [Fact]
    public void SettingsAreSavedByAnAdministratorOnly()
    {
        var old = BusinessData.Seed();
        // The change is made on a clone so that the seed stays as the "before" side that
        // ValidateEDocumentChange compares against.
        var next = WireJson.Clone(old);
        Complete(next);
        // The same change passes for the administrator role here and is refused with
        // UnauthorizedAccessException for the other role below, so the role alone decides.
        BusinessData.ValidateEDocumentChange(old, next, "Yönetici");
        next.Validate();
        Assert.Equal("9876543210", next.EDocumentSettings.TaxNumber);
        Assert.Throws<UnauthorizedAccessException>(() => BusinessData.ValidateEDocumentChange(old, next, "İşlem görevlisi"));
    }

    [Fact]
    public void ADraftIsMadeFromARecordedSaleOnce()
    {
        var d = BusinessData.Seed();
        Sell(d, "G1");
        var doc = d.CreateEDocument("G1", "e-Fatura", "Satış");
        Assert.Equal("Taslak", doc.State);
        Assert.Equal("G1", doc.Source);
        // The draft's Snapshot is a serialized EInvoiceDraft; decoding it shows the values frozen
        // from the sale.
        var draft = WireJson.Decode<EInvoiceDraft>(doc.Snapshot);
        Assert.Equal(300m, draft.Gross);
        // VAT taken out of the tax-included 300 at 20 %: 300 - 250 = 50.
        Assert.Equal(50m, draft.Vat);
        // A sale yields one e-document only: a second draft from group G1 is refused even with
        // another kind.
        Assert.Throws<ArgumentException>(() => d.CreateEDocument("G1", "e-Arşiv", "Satış"));
        // A kind outside the e-document kinds ("Fatura") is refused, as is a group with no
        // recorded sale on the next line.
        Assert.Throws<ArgumentException>(() => d.CreateEDocument("G1", "Fatura", "Satış"));
        Assert.Throws<ArgumentException>(() => d.CreateEDocument("YOK", "e-Fatura", "Satış"));
        d.Validate();
    }

    [Fact]
    public void TheCheckListsAnEmptyTaxNumberAndReadinessWaitsForIt()
    {
        var d = BusinessData.Seed();
        Sell(d, "G1");
        var doc = d.CreateEDocument("G1", "e-Fatura", "Satış");
        // EDocumentIssues returns readable messages; the empty customer tax number and the missing
        // business name are both listed before any state change is tried.
        var issues = BusinessData.EDocumentIssues(doc);
        Assert.Contains("Müşteri VKN/TCKN 10 veya 11 rakam olmalı; resmî doğrulama bağlantıda yapılır.", issues);
        Assert.Contains("İşletme unvanı eksik.", issues);
        Assert.Contains("Müşteri VKN/TCKN", BusinessData.EDocumentPreview(doc));
        // Readiness is refused with an ArgumentException whose message carries the same issue
        // text, and the draft's state stays "Taslak".
        var error = Assert.Throws<ArgumentException>(() => d.SetEDocumentState(doc.Id, "Hazır"));
        Assert.Contains("Müşteri VKN/TCKN 10 veya 11 rakam olmalı", error.Message);
        Assert.Equal("Taslak", doc.State);
        // The snapshots are taken at creation: the draft is closed and a new one made once the
        // identity and the customer are complete.
        d.SetEDocumentState(doc.Id, "Vazgeçildi");
        Complete(d);
        var fresh = d.CreateEDocument("G1", "e-Fatura", "Satış");
        Assert.Empty(BusinessData.EDocumentIssues(fresh));
        d.SetEDocumentState(fresh.Id, "Hazır");
        Assert.Equal("Hazır", fresh.State);
        // Once "Vazgeçildi", the old draft cannot be made ready even though the data is now
        // complete, because its snapshot was taken before Complete.
        Assert.Throws<ArgumentException>(() => d.SetEDocumentState(doc.Id, "Hazır"));
        d.Validate();
        // A draft whose till sale was cancelled after it was made is not made ready.
        Sell(d, "G2"); var late = d.CreateEDocument("G2", "e-Fatura", "Satış"); d.Cancel(d.Entries.First(x => x.Group == "G2").Id);
        // The draft for G2 was made before its sale entry was cancelled; readiness checks the
        // source sale at that moment and refuses with this exact message.
        Assert.Equal("Kaynak satış iptal edilmiş.", Assert.Throws<ArgumentException>(() => d.SetEDocumentState(late.Id, "Hazır")).Message);
    }

    [Fact]
    public void AnUnsetDespatchTimeStaysUnsetThroughSaveLoadAndCloneAndReadinessMissesIt()
    {
        // Under Mono an unset date came back as 1 January 100, so the despatch check passed.
        var d = BusinessData.Seed(); Complete(d); Sell(d, "G1");
        // An e-İrsaliye draft needs a despatch time, which is never set here, so ShipmentUtc keeps
        // its default.
        var doc = d.CreateEDocument("G1", "e-İrsaliye", "Satış");
        string folder = TempFolder(), file = Path.Combine(folder, "isletme.json");
        try
        {
            d.Save(file);
            // Three round trips are checked: a load from the saved file, a clone of the live data,
            // and an encode and decode of the loaded copy.
            foreach (var copy in new[] { BusinessData.Load(file), WireJson.Clone(d), WireJson.Decode<BusinessData>(WireJson.Encode(BusinessData.Load(file))) })
            {
                var again = copy.EDocuments.Single();
                // The unset time must come back exactly as default(DateTime) from each round trip;
                // any other value would make the check below pass wrongly.
                Assert.Equal(default(DateTime), again.ShipmentUtc);
                Assert.Contains("Sevk tarihi ve saati eksik.", BusinessData.EDocumentIssues(again));
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void UnsignedUblIsPreparedWithAReservedNumber()
    {
        var d = BusinessData.Seed();
        var doc = ReadyDraft(d);
        int year = doc.Ubl.IssueDate.Year;
        var numbers = new EDocumentNumberState();
        // The first reservation for prefix YTF in that year gives prefix + year + a nine-digit
        // serial starting at 000000001.
        string number = numbers.Reserve(doc.Id, "YTF", year);
        Assert.Equal("YTF" + year + "000000001", number);
        // Reserving again for the same document id returns the number it already holds instead of
        // using up the next serial.
        Assert.Equal(number, numbers.Reserve(doc.Id, "YTF", year));
        // A different document id takes the next serial, 000000002.
        Assert.Equal("YTF" + year + "000000002", numbers.Reserve(Guid.NewGuid().ToString("D"), "YTF", year));
        // Options carries the reserved number into the build; the result is XML text that is
        // parsed and checked element by element.
        string xml = UblPreparation.BuildUnsigned(doc, UblDraftFields.Options(doc, number));
        var root = XDocument.Parse(xml).Root;
        Assert.Equal("Invoice", root.Name.LocalName);
        Assert.Equal(number, root.Element(cbc + "ID").Value);
        Assert.Equal("TEMELFATURA", root.Element(cbc + "ProfileID").Value);
        Assert.Equal("SATIS", root.Element(cbc + "InvoiceTypeCode").Value);
        // The unsigned output carries this marker text somewhere in the XML.
        Assert.Contains("NOT_SIGNED_NOT_SENT", xml);
        // The payable amount is written with two decimals and a point: the 300 gross appears as
        // "300.00".
        Assert.Equal("300.00", root.Descendants(cbc + "PayableAmount").Single().Value);
        // A number whose year differs from the issue date's year is refused, even with a valid
        // prefix and serial.
        Assert.Throws<ArgumentException>(() => UblPreparation.BuildUnsigned(doc, UblDraftFields.Options(doc, "YTF" + (year + 1) + "000000001")));
        var draft = d.EDocuments.Single(x => x.State == "Hazır");
        // The state is set back to "Taslak" directly on the record, bypassing SetEDocumentState,
        // to show that BuildUnsigned checks the state itself.
        draft.State = "Taslak";
        Assert.Throws<ArgumentException>(() => UblPreparation.BuildUnsigned(draft, UblDraftFields.Options(draft, number)));
    }

    [Fact]
    public void TheSchemaCheckReportsAMissingPackageAndUsesAGivenOne()
    {
        var d = BusinessData.Seed();
        var doc = ReadyDraft(d);
        string xml = UblPreparation.BuildUnsigned(doc, UblDraftFields.Options(doc, "TST" + doc.Ubl.IssueDate.Year + "000000001"));
        string root = TempFolder();
        try
        {
            // An empty root folder holds no package, and the check fails with
            // InvalidOperationException and this message before any validation.
            var missing = Assert.Throws<InvalidOperationException>(() => UblPreparation.ValidateOfficialXsd(xml, root, false));
            Assert.StartsWith("Resmî UBL-TR XSD paketi bulunamadı", missing.Message);
            // A minimal package layout: a common schema under xsdrt/common and the invoice schema
            // at xsdrt/maindoc/UBL-Invoice-2.1.xsd.
            Directory.CreateDirectory(Path.Combine(root, "xsdrt", "common")); Directory.CreateDirectory(Path.Combine(root, "xsdrt", "maindoc"));
            File.WriteAllText(Path.Combine(root, "xsdrt", "common", "Test-Common.xsd"), "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:test:common\"/>");
            // This invoice schema accepts any content under Invoice (xs:any with processContents
            // skip), so the built XML validates against it.
            File.WriteAllText(Path.Combine(root, "xsdrt", "maindoc", "UBL-Invoice-2.1.xsd"),
                "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" elementFormDefault=\"qualified\">" +
                "<xs:element name=\"Invoice\"><xs:complexType><xs:sequence><xs:any namespace=\"##any\" processContents=\"skip\" minOccurs=\"0\" maxOccurs=\"unbounded\"/></xs:sequence></xs:complexType></xs:element></xs:schema>");
            UblPreparation.ValidateOfficialXsd(xml, root, false);
            // Passing true as the last argument makes the same package that passed with false
            // refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => UblPreparation.ValidateOfficialXsd(xml, root, true));
            // The replacement schema allows only a single string element named Only, so the real
            // invoice content fails and the check throws InvalidDataException.
            File.WriteAllText(Path.Combine(root, "xsdrt", "maindoc", "UBL-Invoice-2.1.xsd"),
                "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" elementFormDefault=\"qualified\">" +
                "<xs:element name=\"Invoice\"><xs:complexType><xs:sequence><xs:element name=\"Only\" type=\"xs:string\"/></xs:sequence></xs:complexType></xs:element></xs:schema>");
            Assert.Throws<InvalidDataException>(() => UblPreparation.ValidateOfficialXsd(xml, root, false));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void TheLocalDeliveryQueueQueuesSendsQueriesAndCancels()
    {
        string folder = TempFolder();
        try
        {
            var provider = new EDeliveryLocalDemo();
            // The store is bound to the folder, tenant "T1" and the provider's id; the queue is
            // kept in a file there, as the later reread shows.
            var store = new EDeliveryStore(folder, "T1", provider.Id, true);
            var coordinator = new EDeliveryCoordinator(store, "T1", provider, false);
            var first = new EDocumentRecord { Id = Guid.NewGuid().ToString("D"), Kind = "e-Fatura", State = "Hazır" };
            // Preparing without a stored provider credential is refused with
            // InvalidOperationException; SetCredential below stores a random one.
            Assert.Throws<InvalidOperationException>(() => coordinator.PrepareDocument(first));
            store.SetCredential(WireJson.Random());
            // Only a "Hazır" document is queued: a "Taslak" record is refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => coordinator.PrepareDocument(new EDocumentRecord { Id = "X", Kind = "e-Fatura", State = "Taslak" }));

            var queued = coordinator.PrepareDocument(first);
            Assert.Equal("Queued", queued.State);
            // Preparing the same document again returns the record it already has, so one document
            // never makes two queue entries.
            Assert.Equal(queued.Id, coordinator.PrepareDocument(first).Id);
            // Cancellation needs an accepted document; a queued one is refused.
            Assert.Throws<InvalidOperationException>(() => coordinator.Cancel(queued.Id, "Erken iptal"));
            // Send moves the record to "Pending", and Query then finds it "Accepted" with the
            // local provider's remote id of "LOCAL-DEMO-" plus the queue id.
            Assert.Equal("Pending", coordinator.Send(queued.Id).State);
            var accepted = coordinator.Query(queued.Id);
            Assert.Equal("Accepted", accepted.State);
            Assert.Equal("LOCAL-DEMO-" + queued.Id, accepted.RemoteId);
            // Archive returns the stored original as Base64.
            Assert.NotNull(coordinator.Archive(queued.Id).OriginalBase64);

            var second = coordinator.PrepareDocument(new EDocumentRecord { Id = Guid.NewGuid().ToString("D"), Kind = "e-Fatura", State = "Hazır" });
            coordinator.Send(second.Id); coordinator.Query(second.Id);
            // A cancel request needs a non-empty reason; the given reason is kept on the record
            // next to CancelState.
            Assert.Throws<ArgumentException>(() => coordinator.Cancel(second.Id, ""));
            var cancelled = coordinator.Cancel(second.Id, "Müşteri iade etti");
            Assert.Equal("Cancelled", cancelled.CancelState);
            Assert.Equal("Müşteri iade etti", cancelled.CancelReason);

            var third = coordinator.PrepareDocument(new EDocumentRecord { Id = Guid.NewGuid().ToString("D"), Kind = "e-Arşiv", State = "Hazır" });
            // An e-Arşiv record still in the queue can be withdrawn, and a withdrawn record can no
            // longer be sent.
            Assert.Equal("Withdrawn", coordinator.Withdraw(third.Id).State);
            Assert.Throws<InvalidOperationException>(() => coordinator.Send(third.Id));

            // The queue is kept in the store's file: a new coordinator over the same folder reads it.
            var again = new EDeliveryCoordinator(new EDeliveryStore(folder, "T1", provider.Id, true), "T1", provider, false).List();
            // List returns records in the order they were prepared, with the states saved by the
            // first coordinator.
            Assert.Equal(new[] { "Accepted", "Accepted", "Withdrawn" }, again.Select(x => x.State).ToArray());
            Assert.Equal("Cancelled", again.Single(x => x.Id == second.Id).CancelState);
            // A store opened for tenant "T2" is refused by a coordinator for "T1" when the
            // coordinator is built.
            Assert.Throws<InvalidOperationException>(() => new EDeliveryCoordinator(new EDeliveryStore(folder, "T2", provider.Id, true), "T1", provider, false));
        }
        finally { Directory.Delete(folder, true); }
    }
}

// The e-document jobs through the client's own pages in --demo: the "E-belge hazırlık merkezi"
// page and its editors, the customer card, and the local delivery queue page.
[Collection("client")]
public class EDocumentPageTests
{
    /// <summary>
    /// Picks the first combo-box item whose text starts with the prefix, so callers need not give
    /// the full item text.
    /// </summary>
    static void Choose(Control root, string label, string prefix)
    {
        var box = (ComboBox)Client.Input(root, label);
        box.SelectedItem = box.Items.Cast<object>().First(x => Convert.ToString(x).StartsWith(prefix));
    }
    /// <summary>
    /// Reads the error text from the "originalError" box of a problem window, then closes the
    /// window with Cancel so the flow can go on.
    /// </summary>
    static string Problem(Form f) { string text = Client.All(f).OfType<TextBox>().First(x => x.Name == "originalError").Text; Client.Close(f, DialogResult.Cancel); return text; }
    // The customer card puts each input in a panel with its label.
    static void Card(Control root, string label, string value) { var l = Client.All(root).OfType<Label>().First(x => x.Text == label); l.Parent.Controls.Cast<Control>().First(x => x != l).Text = value; }
    /// <summary>
    /// The documents grid is found by its shape (four columns, the first headed "Kimlik") rather
    /// than by name.
    /// </summary>
    static DataGridView Documents(Control page) { return Client.All(page).OfType<DataGridView>().First(x => x.Columns.Count == 4 && x.Columns[0].HeaderText == "Kimlik"); }
    /// <summary>
    /// Setting CurrentCell on the row whose first cell holds the id makes that document the one the
    /// page's buttons act on.
    /// </summary>
    static void Select(Control page, string id) { var g = Documents(page); g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[0].Value) == id).Cells[0]; }

    [Fact]
    public void SettingsADraftFromASaleItsCheckAndTheUnsignedUblWithoutTheSchemaPackage()
    {
        var d = BusinessData.Seed();
        // The same sale as EDocumentTests.Sell: two units at 150, 20 % tax included, for CR-001
        // under G1.
        d.RetailSale("G1", "CR-001", new List<CartLine> { new CartLine { Item = "ST-001", Qty = 2, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 300, 0, 300, false);
        using (var c = new Client(d))
        {
            // This handler fills the identity window that the "E-belge hazırlık verisi" button
            // opens in the Do below.
            c.Answer(f =>
            {
                Client.Fill(f, "Şirket/soyadı unvanı", "Deneme Ticaret Ltd."); Client.Fill(f, "Vergi/TCKN", "9876543210"); Client.Fill(f, "Vergi dairesi", "Kadıköy");
                Client.Fill(f, "Adres", "Moda Cad. 1"); Client.Fill(f, "İl", "İstanbul"); Client.Fill(f, "İlçe", "Kadıköy"); Client.Click(f, "Kaydet");
            });
            c.Do(() => { c.Invoke("LiveNavigate", "E-belge hazırlık merkezi"); Client.Click(c.Page, "E-belge hazırlık verisi"); });
            Assert.Equal("9876543210", c.Data.EDocumentSettings.TaxNumber);
            // Loading the client's data file shows that the saved identity reached disk, not only
            // the in-memory data.
            Assert.Equal("Deneme Ticaret Ltd.", BusinessData.Load(c.DataFile).EDocumentSettings.LegalName);

            // The source is picked by its "Satış / G1" text and the kind by name before the draft
            // is created.
            c.Answer(f => { Client.Fill(f, "Kaynak satış / alış iadesi", "Satış / G1"); Client.Fill(f, "Belge türü", "e-Fatura"); Client.Click(f, "Taslağı oluştur"); });
            c.Do(() => Client.Click(c.Page, "Satış belgesinden taslak oluştur"));
            var draft = c.Data.EDocuments.Single();
            Assert.Equal("Taslak", draft.State); Assert.Equal("G1", draft.Source);
            // The grid's fourth column shows the state text.
            c.Do(() => Assert.Equal("Taslak", Documents(c.Page).Rows[0].Cells[3].Value));

            // The customer's tax number is empty: the check lists it and readiness is refused with it.
            c.Answer(DialogResult.OK);
            c.Do(() => { Select(c.Page, draft.Id); Client.Click(c.Page, "Belge ön kontrol"); });
            Assert.Contains("Müşteri VKN/TCKN 10 veya 11 rakam olmalı", c.Dialogs.Last());
            string refused = null;
            // A refused readiness opens a problem window; Problem records its error text and
            // closes it.
            c.Answer(f => refused = Problem(f));
            c.Do(() => { Select(c.Page, draft.Id); Client.Click(c.Page, "Hazır/Bekliyor"); });
            Assert.Contains("Müşteri VKN/TCKN 10 veya 11 rakam olmalı", refused);
            Assert.Equal("Taslak", c.Data.EDocuments.Single().State);
            // The refused commit put the data back from its copy: the shipment editor still opens.
            c.Answer(f => { Assert.False(((DateTimePicker)Client.Input(f, "Sevk / irsaliye zamanı")).Checked); Client.Close(f, DialogResult.Cancel); });
            c.Do(() => { Select(c.Page, draft.Id); Client.Click(c.Page, "Sevk / adres / zaman düzenle"); });
            // Asking for UBL before the draft is ready gives only a message, which ends with the
            // instruction to complete the checks first.
            c.Answer(DialogResult.OK);
            c.Do(() => { Select(c.Page, draft.Id); Client.Click(c.Page, "İmzasız UBL XML hazırla"); });
            Assert.EndsWith(": Önce temel kontrolleri tamamlayıp taslağı Hazır yapın.", c.Dialogs.Last());

            // Completing it: the draft is closed, the customer card filled, a new draft made and marked ready.
            c.Answer(DialogResult.Yes);
            c.Do(() => { Select(c.Page, draft.Id); Client.Click(c.Page, "Taslağı iptal et"); });
            Assert.Equal("Vazgeçildi", c.Data.EDocuments.Single().State);
            // The customer card shows labels beside inputs, so Card fills each input found next to
            // its label.
            c.Answer(f =>
            {
                Card(f, "Vergi / kimlik no (bilgi alanı)", "1234567890"); Card(f, "Vergi dairesi (bilgi alanı)", "Üsküdar");
                Card(f, "Adres", "Çarşı Sok. 5"); Card(f, "İl", "İstanbul"); Card(f, "İlçe", "Üsküdar"); Client.Click(f, "Kaydet");
            });
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Cari hesaplar");
                var g = Client.All(c.Page).OfType<DataGridView>().First(x => x.Columns[0].HeaderText == "Kod");
                // The current party row is chosen by selection before "Düzenle" opens the card
                // handled above.
                var row = g.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[0].Value) == "CR-001"); g.ClearSelection(); row.Selected = true;
                Client.Click(c.Page, "Düzenle");
            });
            Assert.Equal("1234567890", c.Data.Parties.Single(x => x.Id == "CR-001").TaxNumber);
            c.Answer(f => { Client.Fill(f, "Kaynak satış / alış iadesi", "Satış / G1"); Client.Fill(f, "Belge türü", "e-Fatura"); Client.Click(f, "Taslağı oluştur"); });
            c.Do(() => { c.Invoke("LiveNavigate", "E-belge hazırlık merkezi"); Client.Click(c.Page, "Satış belgesinden taslak oluştur"); });
            // The fresh draft is the document other than the cancelled one; made after the card
            // was saved, its snapshot has no issues.
            var fresh = c.Data.EDocuments.Single(x => x.Id != draft.Id);
            Assert.Empty(BusinessData.EDocumentIssues(fresh));
            c.Answer(f => { Client.Fill(f, "Sevk adresi", "Depo kapısı 2"); Client.Fill(f, "Belge notu", "Hafta içi teslim"); Client.Click(f, "Sevk bilgisini kaydet"); });
            c.Do(() => { Select(c.Page, fresh.Id); Client.Click(c.Page, "Sevk / adres / zaman düzenle"); });
            // The record is read again after the shipment editor, which set its address and note
            // on the live data.
            fresh = c.Data.EDocuments.Single(x => x.Id == fresh.Id);
            Assert.Equal("Depo kapısı 2", fresh.ShipmentAddress); Assert.Equal("Hafta içi teslim", fresh.Note); Assert.Equal("TEMELFATURA", fresh.Ubl.Profile);
            c.Do(() => { Select(c.Page, fresh.Id); Client.Click(c.Page, "Hazır/Bekliyor"); });
            Assert.Equal("Hazır", c.Data.EDocuments.Single(x => x.Id == fresh.Id).State);

            // The unsigned UBL XML is built and its schema check reports that the official package is absent; no file is saved.
            string schema = null;
            // The number field defaults to a "TST" prefix. The XSD click opens a problem window,
            // handled by the chained Answer, before this window is closed with Cancel.
            c.Answer(f => { Assert.StartsWith("TST", Client.Input(f, "Belge numarası").Text); Client.Click(f, "XSD kontrol et ve imzasız XML kaydet"); Client.Close(f, DialogResult.Cancel); })
             .Answer(f => schema = Problem(f));
            c.Do(() => { Select(c.Page, fresh.Id); Client.Click(c.Page, "İmzasız UBL XML hazırla"); });
            Assert.StartsWith("Resmî UBL-TR XSD paketi bulunamadı", schema);
            // With the package absent, the page ends with a message that the invoice preparation
            // was not completed.
            Assert.StartsWith("Fatura hazırlığı tamamlanmadı: ", c.Dialogs.Last());
        }
    }

    [Fact]
    public void TheLocalDeliveryQueueQueuesSendsQueriesToAcceptedAndCancelsAnother()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            var before = WireJson.Encode(c.Data);
            c.Answer(DialogResult.OK);
            c.Do(() => { c.Invoke("LiveNavigate", "E-belge gönderim altyapısı"); Client.Click(c.Page, "Yerel akışı dene — resmî işlem yapmaz"); });
            string shown = c.Dialogs.Single();
            // Every step of the trial is reported in one message box, starting with the notice
            // that nothing was sent.
            Assert.StartsWith("Yerel altyapı testi: YEREL TEST — GİB'E GÖNDERİLMEDİ", shown);
            Assert.Contains("Kuyruk: Kuyrukta", shown);
            Assert.Contains("Gönderim simülasyonu: Yanıt bekliyor", shown);
            Assert.Contains("Sonuç simülasyonu: Kabul edildi", shown);
            Assert.Contains("İkinci belge iptal talebi: İptal onaylı", shown);
            Assert.Equal(before, WireJson.Encode(c.Data));
            // The trial keeps its files in an EDeliverySimulation folder under the client's
            // folder.
            Assert.True(Directory.Exists(Path.Combine(c.Folder, "EDeliverySimulation")));
        }
    }
}

// The server's e-delivery queue page, signed in to a server on its trial with the
// sandbox provider LOCAL-DEMO-NOT-GIB.
[Collection("client")]
public class EDeliveryServerPageTests : IClassFixture<AccountServer>
{
    readonly AccountServer server;
    public EDeliveryServerPageTests(AccountServer fixture) { server = fixture; }

    [Fact]
    public void TheQueuePageListsAQueuedDocumentAndSendsIt()
    {
        // The business's sale and its e-Arşiv draft, made ready; the provider's credential stored.
        var admin = server.Admin; var d = admin.Read().Data;
        // The server's business starts without the sale's item and customer, so both are added
        // with the customer's tax fields already complete.
        d.Items.Add(new ItemCard { Id = "ST-001", Name = "USB-C kablo", Barcode = "8690000000011", Price = 150, Opening = 42 });
        d.Parties.Add(new PartyCard { Id = "CR-001", Name = "Örnek müşteri", Type = "Müşteri", Phone = "", TaxNumber = "1234567890", TaxOffice = "Üsküdar", Address = "Çarşı Sok. 5", City = "İstanbul", District = "Üsküdar" });
        d.EDocumentSettings = new EDocumentSettings { LegalName = "Deneme Ticaret Ltd.", TaxNumber = "9876543210", TaxOffice = "Kadıköy", Address = "Moda Cad. 1", City = "İstanbul", District = "Kadıköy" };
        d.RetailSale("G1", "CR-001", new List<CartLine> { new CartLine { Item = "ST-001", Qty = 1, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 150, 0, 150, false);
        var draft = d.CreateEDocument("G1", "e-Arşiv", "Satış");
        // Commit takes a fresh GUID and the current revision, and its Ok result is asserted.
        Assert.True(admin.Commit(d, Guid.NewGuid().ToString("N"), admin.Current.Revision).Ok);
        // The ready state is set on a new read of the committed data and committed again at the
        // then-current revision.
        d = admin.Read().Data; d.SetEDocumentState(draft.Id, "Hazır");
        Assert.True(admin.Commit(d, Guid.NewGuid().ToString("N"), admin.Current.Revision).Ok);
        // The credential for the sandbox provider is stored on the server with the account
        // password; queueing needs it.
        admin.Require(new ApiRequest { Op = "edoc-credential", EDProvider = "LOCAL-DEMO-NOT-GIB", Password = AccountServer.Password, EDSecret = WireJson.Random() });
        // Reads the server's single delivery record each time it is called, so later checks see
        // the latest state.
        Func<EDeliveryRecord> record = () => admin.Require(new ApiRequest { Op = "edoc-info" }).DeliveryInfo.Records.Single();
        using (var c = new Client(demo: false))
        {
            AccountClientTests.SignIn(c, server.Profile, "isletme", "yonetici", AccountServer.Password);
            c.Answer(f => Client.Click(f, "Kuyruğa al"));
            // The click opens the queue window handled above by "Kuyruğa al".
            c.Do(() => { c.Invoke("LiveNavigate", "E-belge hazırlık merkezi"); Client.Click(c.Page, "Kuyruğa al/yeniden dene"); Client.Click(c.Page, "Hazır belgeyi kuyruğa al"); });
            Assert.Equal("Queued", record().State);
            c.Do(() =>
            {
                var g = Client.All(c.Page).OfType<DataGridView>().Single();
                // The row's first three cells are the queue id, the e-document id and the state
                // shown to the user.
                Assert.Equal(new object[] { record().Id, draft.Id, "Kuyrukta" }, g.Rows.Cast<DataGridViewRow>().Single().Cells.Cast<DataGridViewCell>().Take(3).Select(x => x.Value));
                g.CurrentCell = g.Rows[0].Cells[0];
                Client.Click(c.Page, "Resmî göndermeyi planla");
            });
            // Sending is scheduled work; Until polls the server's record until it reaches
            // "Pending".
            c.Until(() => record().State == "Pending", "Gönderim");
            // "Yenile" reopens the queue page with the scheduled work's result, as the page tells the user.
            c.Do(() => { c.Invoke("RefreshCurrent"); Assert.Equal("Yanıt bekliyor", Client.All(c.Page).OfType<DataGridView>().Single().Rows[0].Cells[2].Value); });
            // Accepted, then this session is ended by the other administrator: the server refuses the cancel
            // request, which is told as an operation problem while the request window stays open.
            c.Until(() => { admin.Require(new ApiRequest { Op = "edoc-query", EDProvider = "LOCAL-DEMO-NOT-GIB", EDJob = record().Id }); return record().State == "Accepted"; }, "Sorgu");
            c.Do(() => { c.Invoke("RefreshCurrent"); var g = Client.All(c.Page).OfType<DataGridView>().Single(); g.CurrentCell = g.Rows[0].Cells[0]; });
            // Revokes the session that is not the administrator's current one, which is the client
            // signed in above.
            admin.Require(new ApiRequest { Op = "session-revoke", SessionId = admin.Require(new ApiRequest { Op = "session-list" }).Sessions.Single(x => !x.Current).Id, Password = AccountServer.Password });
            string problem = null, still = null;
            // Three windows in turn: the reason window, the problem window from the refused
            // request (title and error captured), and the request window, which is still open and
            // is recorded, then cancelled.
            c.Answer(f => { Client.Fill(f, "İptal gerekçesi", "Yanlış alıcı"); Client.Click(f, "Talebi planla"); })
             .Answer(f => { problem = f.Text + ": " + Client.All(f).OfType<TextBox>().First(x => x.Name == "originalError").Text; Client.Close(f, DialogResult.OK); })
             .Answer(f => { still = f.Text; Client.Close(f, DialogResult.Cancel); }).Answer(DialogResult.OK);
            c.Do(() => Client.Click(c.Page, "Kabul sonrası iptal talebi planla"));
            // The problem window's title is "E-belge işlemi" and its error starts with the session
            // wording.
            Assert.StartsWith("E-belge işlemi: Oturum", problem);
            Assert.Equal("Resmî iptal talebi", still);
        }
    }
}
