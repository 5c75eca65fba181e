using System;
using System.Linq;
using System.Windows.Forms;

partial class App
{
    void VatCategoryPage(){
        // Each row shows the category, its suggested rate formatted with at most two decimals (7.5
        // becomes "%7.5", 20 becomes "%20"), and a fixed scope note.
        var items=new[]{"Kategori","Önerilen oran","Atama kapsamı"};var page=Page("Ürün Kategorisine Göre KDV");page.Controls.Add(L("Ortak KDV oranları",13));var grid=Table(items,300);foreach(var row in data.VatCategoryDefaults.Select(x=>new object[]{x.Category,"%"+x.Rate.ToString("0.##"),"Yalnız o kapsamdaki yeni ürünlere öneri olarak geçer; toplu mevcut stok değiştirmez."}))grid.Rows.Add(row);page.Controls.Add(grid);
        // Shared by edit and create: selected=true edits the grid's current row, false opens an
        // empty category.
        Action<bool> edit=selected=>{
            // The check passes when there is no remote session, so only a connected non-manager is
            // refused.
            if(((Func<bool>)(()=>{return remote!=null&&remote.Role!="Yönetici";}))()){MessageBox.Show("Kategori KDV ayarları için yönetici gerekli.");return;}
            // With no selection or in create mode the category starts empty, and the rate falls
            // back to 0 when no suggestion exists.
            var current=selected&&grid.CurrentRow!=null?Convert.ToString(grid.CurrentRow.Cells[0].Value):"";
            using(var d=CardWindow("Kategori KDV varsayılanı")){var buttons=new FlowLayoutPanel();var tabs=CardTabs(d,"Kategori KDV varsayılanı",out buttons);
            // When editing, the category name is read-only so the edit can only change the rate of
            // an existing key.
            var setup=CardTab(tabs,"Kategori ve oran"); var category=CardText(setup,"Kategori",current);category.ReadOnly=selected;var rate=CardNumber(setup,"Önerilen KDV oranı (%)",data.SuggestedVat(current)??0,100);
            // The dialog closes and the page rebuilds only when Commit reports success; on failure
            // the dialog stays open with its input.
            buttons.Controls.Add(Btn("Vazgeç",()=>d.Close()));buttons.Controls.Add(Btn("Kaydet",()=>{if(Commit(()=>data.SetCategoryVat(category.Text,rate.Value))){d.Close();VatCategoryPage();}},true));d.ShowDialog(this);}
        };
        // Removal compares normalized keys from VatCategoryKey, so every entry matching the
        // selected name under that normalization is removed, not only the exact text.
        var actions=new FlowLayoutPanel{Width=1000,Height=60,WrapContents=true};actions.Controls.AddRange(new Control[]{Btn("KDV Değişiklik Geçmişi",()=>VatHistoryPage()),Btn("Seçiliyi düzenle",()=>{if(grid.CurrentRow!=null)edit(true);}),Btn("Öneriyi sil",()=>{if(((Func<bool>)(()=>{return remote!=null&&remote.Role!="Yönetici";}))()){MessageBox.Show("Yönetici gerekli.");return;}if(grid.CurrentRow==null||MessageBox.Show("Yalnız kategori önerisi kaldırılır; ürün ve satış kayıtları korunur. Devam?","Kategori KDV",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;var name=Convert.ToString(grid.CurrentRow.Cells[0].Value);if(Commit(()=>data.VatCategoryDefaults.RemoveAll(x=>BusinessData.VatCategoryKey(x.Category)==BusinessData.VatCategoryKey(name))))VatCategoryPage();}),Btn("Yeni kategori önerisi",()=>edit(false))});page.Controls.Add(actions);page.Controls.Add(new Label{AutoSize=true,MaximumSize=new System.Drawing.Size(980,0),ForeColor=System.Drawing.Color.DimGray,Text="Ürün ekleyen temel hazırlar; bu liste onu yetki ve denetim kodlarıyla korur. Mevcut kayıtları etkilemez.\n\nEş işlemli iki kategori seçilirse oranlar toplamaz; en sık ve en yüksek olan için başlangıç önerilir. Dashboard gibi kategori içeren alanlarda da aynı çekirdek veri kuralı kullanılır."});
    }
}
