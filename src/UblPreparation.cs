using System.Linq;

public static class UblPreparation
{
    static readonly System.Xml.Linq.XNamespace cbc = (System.Xml.Linq.XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    static readonly System.Xml.Linq.XNamespace cac = (System.Xml.Linq.XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    static readonly System.Xml.Linq.XNamespace ext = (System.Xml.Linq.XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    static System.Xml.Linq.XElement B(string name, object value) { return new System.Xml.Linq.XElement(cbc + name, value); }
    static System.Xml.Linq.XElement A(string name, params object[] value) { return new System.Xml.Linq.XElement(cac + name, value); }
    /// <summary>
    /// Up to eight decimals are written with trailing zeros dropped and an invariant decimal point,
    /// so 2.50 becomes "2.5".
    /// </summary>
    static string N(decimal x) { return x.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// Money is always written in TRY with two decimals, which matches the TRY-only check in
    /// BuildUnsigned.
    /// </summary>
    static System.Xml.Linq.XElement Money(string name, decimal amount) { return new System.Xml.Linq.XElement(cbc + name, new System.Xml.Linq.XAttribute("currencyID", "TRY"), amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)); }
    static System.Xml.Linq.XElement Address(string name, string address, string city, string district) { return A(name, B("StreetName", address), B("CitySubdivisionName", district), B("CityName", city), A("Country", B("IdentificationCode", "TR"), B("Name", "Türkiye"))); }
    /// <summary>
    /// A ten-character identifier is marked VKN and anything else TCKN; a Person element is added
    /// only for eleven-character identifiers.
    /// </summary>
    static System.Xml.Linq.XElement Party(string name, string id, string office, string address, string city, string district, string given=null, string family=null)
    { return A("Party", A("PartyIdentification", new System.Xml.Linq.XElement(cbc+"ID", new System.Xml.Linq.XAttribute("schemeID", id.Length==10?"VKN":"TCKN"), id)), A("PartyName", B("Name", name)), Address("PostalAddress", address, city, district), A("PartyTaxScheme", A("TaxScheme", B("Name", office??""))), id.Length==11 ? A("Person", B("FirstName", given), B("FamilyName", family)) : null); }
    static System.Xml.Linq.XElement Category(decimal rate, EDocumentRecord doc)
    { return A("TaxCategory", rate==0 ? B("TaxExemptionReasonCode", doc.ZeroTaxCode) : null, rate==0 ? B("TaxExemptionReason", doc.ZeroTaxReason) : null, A("TaxScheme", B("Name", "KDV"), B("TaxTypeCode", "0015"))); }
    static System.Xml.Linq.XElement Subtotal(decimal net, decimal vat, decimal rate, EDocumentRecord doc)
    { return A("TaxSubtotal", Money("TaxableAmount", net), Money("TaxAmount", vat), B("Percent", N(rate)), Category(rate, doc)); }
    static string Unit(EInvoiceLine line, UblPreparationOptions options)
    {
        string code;
        // A blank unit falls back to the default code, while a unit with no mapping is rejected
        // instead of passed through.
        if (string.IsNullOrWhiteSpace(line.Unit)) code = options.DefaultUnitCode;
        else if (!options.Units.TryGetValue(line.Unit, out code)) throw new System.ArgumentException("Birim eşlemesi yok: " + line.Unit);
        // The final code, including the default, must be two or three uppercase letters or digits.
        if (string.IsNullOrEmpty(code) || !System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Z0-9]{2,3}$")) throw new System.ArgumentException("UBL birim kodu geçersiz.");
        return code;
    }
    public static string BuildUnsigned(EDocumentRecord doc, UblPreparationOptions options)
    {
        if (doc == null || options == null || doc.State != "Hazır") throw new System.ArgumentException("Hazır belge ve UBL seçenekleri gerekli.");
        var issues = BusinessData.EDocumentIssues(doc); if (issues.Count > 0) throw new System.ArgumentException(string.Join("\n", issues));
        // The number must be three alphanumerics followed by thirteen digits, and digits four to
        // seven must equal the issue year; for example a number starting "ABC2024" only passes
        // with an issue date in 2024.
        if (string.IsNullOrEmpty(options.Number) || !System.Text.RegularExpressions.Regex.IsMatch(options.Number, "^[A-Z0-9]{3}[0-9]{13}$") || options.IssueDate == default(System.DateTime) || options.Number.Substring(3, 4) != options.IssueDate.Year.ToString()) throw new System.ArgumentException("Belge numarası/tarih gerekli; numara sağlayıcı/seri rezervasyonundan alınmalı.");
        System.Guid documentUuid; if (!System.Guid.TryParse(doc.Id, out documentUuid)) throw new System.ArgumentException("Belge UUID geçersiz.");
        var draft = WireJson.Decode<EInvoiceDraft>(doc.Snapshot); var issuer = WireJson.Decode<EDocumentSettings>(doc.SettingsSnapshot); var buyer = WireJson.Decode<EDocumentParty>(doc.PartySnapshot);
        if (draft.Currency != "TRY") throw new System.ArgumentException("Bu yerel üretici yalnız TRY için uygulanmıştır.");
        bool despatch = doc.Kind == "e-İrsaliye";
        // Despatch and e-Arşiv documents have a fixed profile; only e-Fatura takes the profile
        // from the options.
        string derived = despatch ? "TEMELIRSALIYE" : doc.Kind == "e-Arşiv" ? "EARSIVFATURA" : options.Profile;
        if (!despatch && doc.Kind == "e-Fatura" && !(new[]{"TEMELFATURA","TICARIFATURA"}.Contains(derived))) throw new System.ArgumentException("Fatura profili geçersiz.");
        if (!despatch && !(new[]{"SATIS","ISTISNA","IADE"}.Contains(options.InvoiceType))) throw new System.ArgumentException("Bu üreticide desteklenmeyen vergi senaryosu; sağlayıcı eşlemesi gerekli.");
        // A return type and a recorded purchase-return source must appear together: either both or
        // neither.
        if (!despatch && (draft.TransactionType=="Alış iadesi") != (options.InvoiceType=="IADE")) throw new System.ArgumentException("IADE türü yalnız kayıtlı alış iadesi kaynağıyla kullanılabilir.");
        if (!despatch && options.InvoiceType=="IADE" && string.IsNullOrWhiteSpace(options.ReferenceNumber)) throw new System.ArgumentException("İadede asıl faturanın numarası ve tarihi gerekli.");
        if (!despatch && options.InvoiceType=="ISTISNA" && !draft.Lines.Any(x=>x.Rate==0)) throw new System.ArgumentException("İstisna için uygun sıfır oranlı satır ve neden kodu gerekli.");
        // Once a draft has been recorded in format 1 or later, its profile, type, issue date,
        // reference and driver fields are frozen, so a rebuild must reproduce exactly what was
        // stored.
        if (doc.Ubl!=null && doc.Ubl.Format>=1)
        {
            var recorded=UblDraftFields.Options(doc, options.Number);
            string recordedDerived = despatch ? "TEMELIRSALIYE" : doc.Kind == "e-Arşiv" ? "EARSIVFATURA" : recorded.Profile;
            // Null and empty reference and driver values compare as equal here, so clearing a
            // field that was recorded as empty does not trip the check.
            if (derived!=recordedDerived || (!despatch&&options.InvoiceType!=recorded.InvoiceType) || options.IssueDate!=recorded.IssueDate || (options.ReferenceNumber??"")!=(recorded.ReferenceNumber??"") || (options.ReferenceDate??"")!=(recorded.ReferenceDate??"") || (despatch && ((options.DriverFirstName??"")!=(recorded.DriverFirstName??"") || (options.DriverLastName??"")!=(recorded.DriverLastName??"") || (options.DriverIdentity??"")!=(recorded.DriverIdentity??"")))) throw new System.ArgumentException("Hazır taslağın kayıtlı belge alanları değiştirilemez; taslak alanlarını önce kontrol edin.");
        }
        System.Xml.Linq.XNamespace ns=(System.Xml.Linq.XNamespace)("urn:oasis:names:specification:ubl:schema:xsd:"+(despatch?"DespatchAdvice":"Invoice")+"-2"), unsignedNs=(System.Xml.Linq.XNamespace)"urn:sysanix:unsigned-preparation";
        // The extension content holds an unsigned marker where a signature would otherwise go, so
        // this document can never pass for a signed one.
        var root = new System.Xml.Linq.XElement(ns + (despatch?"DespatchAdvice":"Invoice"), new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns+"cac",cac), new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns+"cbc",cbc), new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns+"ext",ext), new System.Xml.Linq.XElement(ext+"UBLExtensions", new System.Xml.Linq.XElement(ext+"UBLExtension", new System.Xml.Linq.XElement(ext+"ExtensionContent", new System.Xml.Linq.XElement(unsignedNs+"UnsignedPreparation","NOT_SIGNED_NOT_SENT")))));
        root.Add(B("UBLVersionID","2.1"), B("CustomizationID",despatch?"TR1.2.1":"TR1.2"), B("ProfileID",derived), B("ID",options.Number), B("CopyIndicator",false), B("UUID",documentUuid.ToString("D").ToUpperInvariant()), B("IssueDate",options.IssueDate.ToString("yyyy-MM-dd")), B("IssueTime",options.IssueDate.ToString("HH:mm:ss")),
            B(despatch?"DespatchAdviceTypeCode":"InvoiceTypeCode", despatch?"SEVK":options.InvoiceType), B("Note","İMZASIZ HAZIRLIK — RESMÎ OLARAK GÖNDERİLMEDİ. "+doc.Note));
        if (!despatch) root.Add(B("DocumentCurrencyCode","TRY"));
        root.Add(B("LineCountNumeric",draft.Lines.Count));
        if (!string.IsNullOrWhiteSpace(options.ReferenceNumber))
        {
            System.DateTime d;
            // The reference date is only checked when a reference number is present; without a
            // number, no reference element is written at all.
            if (!System.DateTime.TryParseExact(options.ReferenceDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)) throw new System.ArgumentException("Referans tarihi yyyy-MM-dd olmalı.");
            // A return invoice points back to the original invoice, a despatch points to the
            // order, and any other invoice points to a despatch document.
            if (!despatch && options.InvoiceType=="IADE") root.Add(A("BillingReference", A("InvoiceDocumentReference", B("ID",options.ReferenceNumber),B("IssueDate",options.ReferenceDate))));
            else root.Add(A(despatch?"OrderReference":"DespatchDocumentReference", B("ID",options.ReferenceNumber),B("IssueDate",options.ReferenceDate)));
        }
        root.Add(A("Signature", new System.Xml.Linq.XElement(cbc+"ID",new System.Xml.Linq.XAttribute("schemeID","VKN_TCKN"),issuer.TaxNumber), new System.Xml.Linq.XElement(cac+"SignatoryParty",Party(issuer.LegalName,issuer.TaxNumber,issuer.TaxOffice,issuer.Address,issuer.City,issuer.District,issuer.GivenName,issuer.FamilyName).Elements()), A("DigitalSignatureAttachment",A("ExternalReference",B("URI","#UNSIGNED-"+documentUuid.ToString("N"))))));
        root.Add(new System.Xml.Linq.XElement(cac+(despatch?"DespatchSupplierParty":"AccountingSupplierParty"),Party(issuer.LegalName,issuer.TaxNumber,issuer.TaxOffice,issuer.Address,issuer.City,issuer.District,issuer.GivenName,issuer.FamilyName)), new System.Xml.Linq.XElement(cac+(despatch?"DeliveryCustomerParty":"AccountingCustomerParty"),Party(buyer.Name,buyer.TaxNumber,buyer.TaxOffice,buyer.Address,buyer.City,buyer.District,doc.BuyerGivenName,doc.BuyerFamilyName)));
        if (despatch)
        {
            // The driver identity must be exactly eleven digits, and first and last names are
            // required separately from the free-text carrier shown in the handling instructions.
            if (string.IsNullOrWhiteSpace(options.DriverFirstName) || string.IsNullOrWhiteSpace(options.DriverLastName) || string.IsNullOrEmpty(options.DriverIdentity) || !System.Text.RegularExpressions.Regex.IsMatch(options.DriverIdentity, "^[0-9]{11}$")) throw new System.ArgumentException("Sevk için sürücü adı, soyadı ve kimlik alanları ayrı gerekli.");
            // The shipment time is stored in UTC and written in local time, so the despatch date
            // can move by a day near midnight.
            var despatchedAt=doc.ShipmentUtc.ToLocalTime();
            root.Add(A("Shipment",B("ID",doc.Source), B("HandlingInstructions","Araç: "+doc.Vehicle+" / Taşıyıcı: "+doc.Driver), A("ShipmentStage",A("TransportMeans",A("RoadTransport",new System.Xml.Linq.XElement(cbc+"LicensePlateID",new System.Xml.Linq.XAttribute("schemeID","PLAKA"),doc.Vehicle))),A("DriverPerson",B("FirstName",options.DriverFirstName),B("FamilyName",options.DriverLastName),B("NationalityID",options.DriverIdentity))),A("Delivery",Address("DeliveryAddress",doc.ShipmentAddress,buyer.City,buyer.District),A("Despatch",B("ActualDespatchDate",despatchedAt.ToString("yyyy-MM-dd")),B("ActualDespatchTime",despatchedAt.ToString("HH:mm:ss"))))));
            int line=0; foreach (EInvoiceLine x in draft.Lines)
            {
                var row=x;
                root.Add(A("DespatchLine",B("ID",++line), new System.Xml.Linq.XElement(cbc+"DeliveredQuantity",new System.Xml.Linq.XAttribute("unitCode",Unit(row,options)),N(row.Quantity)),A("OrderLineReference",B("LineID",line)),A("Item",B("Name",row.Name),A("SellersItemIdentification",B("ID",row.Item)))));
            }
        }
        else
        {
            // Subtotals are grouped by rate, so each distinct VAT rate yields exactly one
            // TaxSubtotal, and the zero-rate group carries the exemption code and reason.
            root.Add(A("TaxTotal",Money("TaxAmount",draft.Vat), draft.Lines.GroupBy(x=>x.Rate).Select(g=>Subtotal(g.Sum(x=>x.Net),g.Sum(x=>x.Vat),g.Key,doc))));
            root.Add(A("LegalMonetaryTotal",Money("LineExtensionAmount",draft.Net),Money("TaxExclusiveAmount",draft.Net),Money("TaxInclusiveAmount",draft.Gross),Money("PayableAmount",draft.Gross)));
            int line=0; foreach (EInvoiceLine x in draft.Lines)
            {
                var row=x; if(row.Quantity<=0 || row.Net<0 || row.Gross!=row.Net+row.Vat) throw new System.ArgumentException("Satır tutarı geçersiz.");
                // The undiscounted line amount is recomputed from unit price times quantity, with
                // the tax-included flag applied; whatever exceeds the stored net is the discount,
                // and a negative difference means the stored amounts cannot be reconciled.
                var gross=TaxMath.Calculate(row.UnitPrice*row.Quantity,0,row.Rate,row.TaxIncluded).Net; var discount=gross-row.Net; if(discount<0) throw new System.ArgumentException("Satır indirimi kayıtlı tutarla uyuşmuyor.");
                // The allowance element is added only when there is a real discount. The price is
                // the undiscounted amount divided by quantity, so quantity must stay positive, as
                // checked above.
                root.Add(A("InvoiceLine",B("ID",++line), new System.Xml.Linq.XElement(cbc+"InvoicedQuantity",new System.Xml.Linq.XAttribute("unitCode",Unit(row,options)),N(row.Quantity)), Money("LineExtensionAmount",row.Net), discount>0 ? A("AllowanceCharge",B("ChargeIndicator",false),B("AllowanceChargeReason","Kayıtlı satır indirimi"),B("MultiplierFactorNumeric",N(row.Discount/100m)),Money("Amount",discount),Money("BaseAmount",gross)) : null, A("TaxTotal",Money("TaxAmount",row.Vat),Subtotal(row.Net,row.Vat,row.Rate,doc)), A("Item",B("Name",row.Name),A("SellersItemIdentification",B("ID",row.Item))), A("Price",new System.Xml.Linq.XElement(cbc+"PriceAmount",new System.Xml.Linq.XAttribute("currencyID","TRY"),N(gross/row.Quantity)))));
            }
        }
        return new System.Xml.Linq.XDocument(new System.Xml.Linq.XDeclaration("1.0","utf-8",null),root).ToString();
    }
    public static void ValidateOfficialXsd(string xml, string packageRoot, bool despatch)
    {
        string common=System.IO.Path.Combine(packageRoot,"xsdrt","common"), main=System.IO.Path.Combine(packageRoot,"xsdrt","maindoc",despatch?"UBL-DespatchAdvice-2.1.xsd":"UBL-Invoice-2.1.xsd");
        // Without the official package the check stops with its own message; no schema is made up.
        if (!System.IO.Directory.Exists(common) || !System.IO.File.Exists(main)) throw new System.InvalidOperationException("Resmî UBL-TR XSD paketi bulunamadı (" + packageRoot + "). Şema kontrolü yapılamadı; XML kaydedilmedi.");
        // Every common schema is loaded together with the single main schema that matches the
        // document kind.
        string[] xsd=System.IO.Directory.GetFiles(common,"*.xsd").Concat(new[]{main}).ToArray();
        EDocumentSchemaGate.Validate(xml, xsd);
    }
}
public sealed class PreferenceStore
{
    private readonly string path;
    private System.Collections.Generic.Dictionary<string,string> values=new System.Collections.Generic.Dictionary<string,string>();
    public string LastError { get; private set; }
    /// <summary>
    /// Any read failure, including an oversized file, a decryption error or a bad structure, leaves
    /// the store empty and records LastError, and that error blocks every later write.
    /// </summary>
    public PreferenceStore(string path) { this.path=path; try { if (!System.IO.File.Exists(path)) return; if (new System.IO.FileInfo(path).Length>1000000) throw new System.IO.InvalidDataException("Tercih dosyası sınırı aşıldı."); var plain=System.Security.Cryptography.ProtectedData.Unprotect(System.IO.File.ReadAllBytes(path),null,System.Security.Cryptography.DataProtectionScope.CurrentUser); values=WireJson.Decode<System.Collections.Generic.Dictionary<string,string>>(System.Text.Encoding.UTF8.GetString(plain)); if(values==null||values.Count>2000||values.Any(x=>x.Key.Length>500||x.Value==null||x.Value.Length>200000)) throw new System.IO.InvalidDataException("Tercih yapısı geçersiz."); } catch(System.Exception ex){values=new System.Collections.Generic.Dictionary<string,string>(); LastError=ex.Message;} }
    public static void CheckValues(System.Collections.Generic.Dictionary<string,string> values)
    {
        if (values==null || values.Count>2000 || values.Any(x=>x.Key==null || x.Key.Length>500 || x.Value==null || x.Value.Length>200000) || System.Text.Encoding.UTF8.GetByteCount(WireJson.Encode(values))>800000) throw new System.IO.InvalidDataException("Tercih yapısı veya boyutu geçersiz.");
    }
    public System.Collections.Generic.Dictionary<string,string> Snapshot()
    {
        // Exporting refuses to run while the file is unreadable, so an empty set cannot be passed
        // off as the full preferences.
        if (LastError!=null) throw new System.IO.InvalidDataException("Tercihler okunamadı; eksik taşıma paketi oluşturulmadı.");
        return new System.Collections.Generic.Dictionary<string,string>(values);
    }
    public void ReplaceAll(System.Collections.Generic.Dictionary<string,string> imported)
    {
        if (LastError!=null) throw new System.IO.InvalidDataException("Mevcut tercih dosyası bozuk; üzerine yazılmadı.");
        // The in-memory values are replaced only if saving succeeds; otherwise the previous
        // dictionary is restored and the exception is rethrown.
        CheckValues(imported); var old=values; values=new System.Collections.Generic.Dictionary<string,string>(imported); try{Save();} catch{values=old;throw;}
    }
    /// <summary>
    /// A missing key or a value that fails to decode both return the type's default.
    /// </summary>
    public T Get<T>(string key) { string raw; if(!values.TryGetValue(key,out raw))return default(T); try{return WireJson.Decode<T>(raw);}catch{return default(T);} }
    /// <summary>
    /// On failure the prior values are restored, and LastError is set, which disables later Set and
    /// Remove calls.
    /// </summary>
    public bool Set<T>(string key,T value) { if(key==null||key.Length>500||LastError!=null)return false; var old=new System.Collections.Generic.Dictionary<string,string>(values); try{ var raw=WireJson.Encode(value); if(raw.Length>200000)throw new System.IO.InvalidDataException("Tercih kaydı çok büyük."); values[key]=raw; Save(); return true;}catch(System.Exception ex){values=old;LastError=ex.Message;return false;} }
    public bool Remove(string key) { if(LastError!=null)return false; var old=new System.Collections.Generic.Dictionary<string,string>(values); try{values.Remove(key);Save();return true;}catch(System.Exception ex){values=old;LastError=ex.Message;return false;} }
    private void Save()
    {
        if(values.Count>2000) throw new System.IO.InvalidDataException("Tercih sayısı sınırı aşıldı.");
        // The data is written to a temporary file first and then swapped in, keeping the previous
        // file as .bak, so the original is never left half written.
        var plain=System.Text.Encoding.UTF8.GetBytes(WireJson.Encode(values)); if(plain.Length>800000) throw new System.IO.InvalidDataException("Tercihler çok büyük."); var data=System.Security.Cryptography.ProtectedData.Protect(plain,null,System.Security.Cryptography.DataProtectionScope.CurrentUser); System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)); var tmp=path+".tmp"; System.IO.File.WriteAllBytes(tmp,data); if(System.IO.File.Exists(path)) System.IO.File.Replace(tmp,path,path+".bak"); else System.IO.File.Move(tmp,path);
    }
}
public class ColumnPreference { public string Name; public int Index; public bool Visible=true; public float Weight=100; }
public class GridPreference { public System.Collections.Generic.List<ColumnPreference> Columns=new System.Collections.Generic.List<ColumnPreference>(); }
public class RangePreference { public System.DateTime From, To; }
public class VatCategoryDefault { public string Category { get; set; } public decimal Rate { get; set; } }
