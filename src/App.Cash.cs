/*
 * Records a cash sale of the current basket. A dialog asks for the party and the amount received,
 * and SaleMath.Change works out the change; any exception it throws stops the save with a message.
 * Inside one Commit call, each basket line is posted as a sale entry, followed by one collection
 * entry, and all of them share a single batch id. The basket and discount are reset and the dialog
 * closes only when Commit reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
partial class App{
IEnumerable<BookRow> AccountRows(IEnumerable<BookRow> rows,string a){return rows.Where(x=>x.Account==a);}
void Checkout(decimal due){var d=new Form{Text="Nakit satış",Width=420,Height=340};
            var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),FlowDirection=FlowDirection.TopDown};
            var party=Field(panel,"Cari",data.Parties.Select(x=>x.Id+" | "+x.Name).ToArray());var paid=Num(panel,"Alınan tutar",due,999999999);
            panel.Controls.Add(Btn("Kaydet",()=>{decimal change;try{change=SaleMath.Change(due,paid.Value);}catch{MessageBox.Show("Ödeme yetersiz.");return;}
              // The batch id ties every entry of this one sale together through Group.
              var batch=Guid.NewGuid().ToString("N");
              if(Commit(()=>{foreach(var r in basket){var item=data.Items.First(x=>x.Id==r.Product.Id);data.Post(new Entry{Id=Guid.NewGuid().ToString("N"),Date=DateTime.Now,Group=batch,Type="Satış",Party=Key(party),Item=item.Id,Qty=r.Qty,Price=r.Product.Price,Discount=discount.Value,VatRate=r.Product.VatRate,TaxIncluded=r.Product.TaxIncluded,From="Merkez",Note="Barkodlu nakit satış"});}
                // The collection entry records the amount due, not the amount paid; the change is
                // only shown in the message.
                data.Post(new Entry{Id=Guid.NewGuid().ToString("N"),Date=DateTime.Now,Group=batch,Type="Tahsilat",Party=Key(party),Amount=due,Note="Nakit satış tahsilatı"});})){basket.Clear();discount.Value=0;RefreshBasket();d.Close();MessageBox.Show("Kaydedildi. Para üstü: "+change.ToString("N2")+" ₺");}},true));
            d.Controls.Add(panel);d.ShowDialog();
}
}
