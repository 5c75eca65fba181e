/*
 * Card screens for parties and stock items. Accounts and Items build a list grid and wire buttons
 * to PartyEditor or ItemEditor. Each editor shows a modal form and writes to data inside Commit.
 * New cards get an id made of a prefix plus the first eight hex characters of a GUID. Existing
 * cards are looked up again by Id and updated in place. After a successful save the editor closes
 * and opens LiveSale when stay is true, otherwise another list screen.
 */
using System;
using System.Linq;
using System.Windows.Forms;
partial class App:Form{
void Accounts(){Shell("Cari Kartları",
            new[]{new[]{"Yeni","Müşteri","","Kayıt",""},new[]{"Yeni","Tedarikçi","","Kayıt",""}});var g=Grid(new[]{"ID","Ünvan","Tür","Telefon"},data.Parties.Select(x=>new object[]{x.Id,x.Name,x.Type,x.Phone}),"ID");
            // Reads the Id from the first grid column and looks the party up again on every call.
            // It yields null when no row is current or no party matches, and the buttons then do
            // nothing.
            Func<PartyCard> selected=()=>g.CurrentRow==null?null:data.Parties.FirstOrDefault(x=>x.Id==(string)g.CurrentRow.Cells[0].Value);
            Btn("Yeni",()=>PartyEditor(null,false));
            Btn("Düzenle",()=>{if(selected()!=null)PartyEditor(selected(),false);});
            Btn("Cari Ekstresi",()=>{if(selected()!=null)PartyStatement(selected());});
            Btn("Excel",()=>ExportGrid(g,"cariler"));
}
void PartyEditor(PartyCard p,bool stay){var d=new Form{Text=p==null?"Yeni cari":"Cari düzenle",Width=500,Height=420};
            var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),FlowDirection=FlowDirection.TopDown};
            var name=Field(panel,"Ünvan",p==null?"":p.Name);
            var type=Field(panel,"Hesap türü",Options("Müşteri","Tedarikçi","Müşteri ve tedarikçi"),p==null?"Müşteri":p.Type);
            var phone=Field(panel,"Telefon",p==null?"":p.Phone);
            // A blank title is refused before Commit. Name and phone are trimmed, while the type
            // is stored exactly as picked.
            panel.Controls.Add(Btn("Kaydet",()=>{if(string.IsNullOrWhiteSpace(name.Text))MessageBox.Show("Unvan gerekli.");else if(Commit(()=>{if(p==null)data.Parties.Add(new PartyCard{Id="CR-"+Guid.NewGuid().ToString("N").Substring(0,8),Name=name.Text.Trim(),Phone=phone.Text.Trim(),Type=type.Text});else{var x=data.Parties.First(z=>z.Id==p.Id);x.Name=name.Text.Trim();x.Phone=phone.Text.Trim();x.Type=type.Text;}})){d.Close();if(stay)LiveSale();else Customers();}},true));
            d.Controls.Add(panel);d.ShowDialog();
}
void Items(){Shell("Stok Kartları",
            new[]{new[]{"Yeni","Stok","","Kayıt",""},new[]{"Yeni","Ürün","","Kayıt",""},new[]{"Yeni","Makine","","",""},new[]{"Etiket","Seçili Ürün","","",""}});
            var search=new TextBox{Width=240};command.Controls.Add(search);
            var g=Grid(new[]{"ID","Barkod","Ad","Fiyat","Merkez","Şube","Durum","KDV"});
            // Rebuilds every row. The filter is a case-insensitive substring match on the name and
            // barcode joined by a space, so an empty search lists all items. Stock is read per
            // location, and a null Condition shows as "Sıfır".
            Action fill=()=>{g.Rows.Clear();foreach(var a in data.Items.Where(x=>(x.Name+" "+x.Barcode).IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase)>=0))g.Rows.Add(a.Id,a.Barcode,a.Name,a.Price.ToString("N2"),data.Stock(a.Id,"Merkez"),data.Stock(a.Id,"Şube"),a.Condition??"Sıfır",a.VatRate);};
            // Refills on every keystroke, and once now for the initial content.
            search.TextChanged+=(_,__)=>fill();fill();
            Btn("Excel",()=>ExportGrid(g,"Tablo"));
            Btn("Yeni",()=>ItemEditor(null,false));
            Btn("Düzenle",()=>{if(g.CurrentRow!=null)ItemEditor(data.Items.First(x=>x.Id==(string)g.CurrentRow.Cells[0].Value),false);});
            Btn("Seçili Ürün Etiketi",()=>{if(g.CurrentRow!=null)ProductLabelsPage((string)g.CurrentRow.Cells[0].Value);});
}
/// <summary>
/// stay picks both the wording ("Ürün" or "Stok") and which screen opens after saving.
/// </summary>
void ItemEditor(ItemCard p,bool stay){var type=stay?"Ürün":"Stok";
            var d=new Form{Text=p==null?"Yeni "+type:type+" düzenle",Width=540,Height=600};
            var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),FlowDirection=FlowDirection.TopDown};
            // Opening stock is written only when a card is created; the edit branch leaves Opening
            // unchanged.
            var name=Field(panel,"Ad",p==null?"":p.Name);var code=Field(panel,"Barkod",p==null?"":p.Barcode);var price=Num(panel,"Satış fiyatı",p==null?0:p.Price,999999999);var opening=Num(panel,"Açılış stok",p==null?0:p.Opening);
            // The barcode must be unique after trimming. When creating, any item with that barcode
            // blocks the save. When editing, the card's own Id is excluded, so re-saving an item
            // with its unchanged barcode still passes.
            panel.Controls.Add(Btn("Kaydet",()=>{if(string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(code.Text) || data.Items.Any(x=>x.Barcode==code.Text.Trim()&&(p==null||x.Id!=p.Id)))MessageBox.Show("Ad ve benzersiz barkod gerekli.");
              else if(Commit(()=>{if(p==null)data.Items.Add(new ItemCard{Id="ST-"+Guid.NewGuid().ToString("N").Substring(0,8),Name=name.Text.Trim(),Barcode=code.Text.Trim(),Price=price.Value,Opening=opening.Value});else{var x=data.Items.First(z=>z.Id==p.Id);x.Name=name.Text.Trim();x.Barcode=code.Text.Trim();x.Price=price.Value;}})){d.Close();if(stay)LiveSale();else ProStock();}},true));
            d.Controls.Add(panel);d.ShowDialog();
}
}
