using System;
using System.Linq;
using System.Windows.Forms;

partial class App
{
    void VatHistoryPage(){
        var headers=new[]{"Sıra","Tarih","Kapsam","Kod","Ürün","Eski %","Yeni %","Sonuç","Kaydeden","Sebep","Kalıcı değişiklik saati"};
        // Newest entries come first by Id. The note column joins document note and reason with " /
        // ", trimmed so a missing part leaves no stray separator; the last column is shown in UTC.
        var rows=data.VatHistory.OrderByDescending(x=>x.Id).Select(x=>new[]{x.Id.ToString(),x.Rights.ToShort(),x.Scope,x.Code,x.ProductName,x.BeforeRate.Rate().ToString("0.##"),x.AfterRate.Rate().ToString("0.##"),x.Outcome,x.Actor,string.IsNullOrWhiteSpace(x.Reason)?x.DocumentNote:(x.DocumentNote+" / "+x.Reason).Trim(' ','/'),new UserRights{UtcTicks=x.UtcTicks}.Utc().ToString("dd.MM.yyyy HH:mm")+" UTC"}).ToArray();
        var grid=NewGrid(headers,rows);
        ConfigureHistoryGrid(grid);
        AddActions(true,Btn("Listeyi dışa aktar",()=>ExportGrid(grid,"kdv-degisiklik-gecmisi")));
        // The first counter is the number of rows shown, which equals the full history count
        // because no filter is applied.
        AddPage(Board(rows.Length,"Sonuç",data.Products.Count,"Ürün",data.VatRuleChanges.Count,"Kategori önerisi",data.VatHistory.Count,"Kronolojik denetim kaydı"));
        AddHeader("KDV Değişiklik Geçmişi","Ürün ve kategori KDV kararları yerel tarih/saat, işlemi yapan, kapsam ve sebep/belge notuyla saklanır.");
        Content.Controls.Add(grid);
    }
}
