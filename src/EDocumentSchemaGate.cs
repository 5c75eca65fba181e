using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
// UYGULAMA İSKELETİ: Bu şema kapısı XSD dosyası yoksa canlı gönderim yapılmasını engeller; resmî GİB şeması asla uydurulmaz.
public static class EDocumentSchemaGate {
    public static void Validate(string xml, string[] trustedLocalSchemas) {
        if (trustedLocalSchemas == null || trustedLocalSchemas.Length == 0) throw new InvalidOperationException("Resmî yerel şema paketi tanımlı değil.");
        var set = new XmlSchemaSet { XmlResolver = null };
        // Schema files are read from local paths with external resolution disabled; DTDs are
        // parsed only for the schemas, with entity expansion capped.
        foreach (var schema in trustedLocalSchemas) using (var xr = XmlReader.Create(Path.GetFullPath(schema), new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null, MaxCharactersInDocument=4000000, MaxCharactersFromEntities=100000 })) set.Add(null, xr);
        set.Compile();
        // The document itself may not contain a DTD or entities, and its size is capped at
        // 2,000,000 characters.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, ValidationType = ValidationType.Schema, Schemas = set, MaxCharactersInDocument=2000000, MaxCharactersFromEntities=0 };
        // The first warning or error aborts validation by throwing.
        settings.ValidationEventHandler += delegate { throw new InvalidDataException("Belge şemaya uygun değil."); };
        // Reading to the end is what triggers validation of the whole document.
        using (var reader = XmlReader.Create(new StringReader(xml), settings)) while (reader.Read()) { }
    }
}
