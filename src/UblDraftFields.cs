using Microsoft.Win32;
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using System.ServiceProcess;
using System.Globalization;

internal class TurkishCalendar : UserControl{
 readonly DateTime selected,min,max;
 readonly Action<DateTime> choose;
 bool updating;
 readonly ComboBox month=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=132};
 readonly NumericUpDown year=new NumericUpDown{Width=76};
 readonly TableLayoutPanel days=new TableLayoutPanel{ColumnCount=7,RowCount=7,Dock=DockStyle.Fill,Margin=Padding.Empty};
  /// <summary>
  /// The selection callback is called with the chosen date; the control never changes selected
  /// itself, so the highlight stays on the initial value.
  /// </summary>
  internal TurkishCalendar(DateTime value,DateTime minimum,DateTime maximum,Action<DateTime> selection){
    selected=value;min=minimum;max=maximum;choose=selection;Size=new Size(322,302);BackColor=Color.White;Font=new Font("Segoe UI",9F);
    TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Padding=new Padding(4)};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,36));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
    FlowLayoutPanel header=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty};Button previous=new Button{Text="‹",AccessibleName="Önceki ay",Width=31,Height=27},next=new Button{Text="›",AccessibleName="Sonraki ay",Width=31,Height=27};month.AccessibleName="Ay";year.AccessibleName="Yıl";
    for(int period=1;period<=12;period++)month.Items.Add(TurkishDateTimePicker.Turkish.DateTimeFormat.GetMonthName(period));year.Minimum=min.Year;year.Maximum=max.Year;year.Value=value.Year;month.SelectedIndex=value.Month-1;
    header.Controls.Add(previous);header.Controls.Add(month);header.Controls.Add(year);header.Controls.Add(next);
    for(int day=0;day<7;day++){days.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F/7));days.RowStyles.Add(new RowStyle(SizeType.Percent,100F/7));}
    previous.Click+=delegate(object sender,EventArgs e){MoveMonth(-1);};next.Click+=delegate(object sender,EventArgs e){MoveMonth(1);};
    month.SelectedIndexChanged+=delegate(object sender,EventArgs e){if(!updating)RenderDays();};year.ValueChanged+=delegate(object sender,EventArgs e){if(!updating)RenderDays();};
    // Today is offered only when it falls inside the allowed range.
    FlowLayoutPanel footer=new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty};Button today=new Button{Text="Bugün",Width=145,Height=28,Enabled=DateTime.Today>=min.Date&&DateTime.Today<=max.Date},close=new Button{Text="Kapat",Width=145,Height=28};
    // Hiding the hosting ToolStrip closes the whole dropdown; any other parent is hidden directly.
    today.Click+=delegate(object sender,EventArgs e){choose(DateTime.Today);};close.Click+=delegate(object sender,EventArgs e){ToolStrip owner=Parent as ToolStrip;if(owner!=null)owner.Hide();else if(Parent!=null)Parent.Hide();};
    footer.Controls.Add(today);footer.Controls.Add(close);layout.Controls.Add(header,0,0);layout.Controls.Add(days,0,1);layout.Controls.Add(footer,0,2);Controls.Add(layout);RenderDays();
  }
  void MoveMonth(int amount){
    DateTime current=new DateTime((int)year.Value,month.SelectedIndex+1,1);
    // DateTime cannot go below year 1 or above year 9999, so AddMonths would throw here; stepping
    // past either end is silently ignored.
    if(amount<0&&current.Year==1&&current.Month==1||amount>0&&current.Year==9999&&current.Month==12)return;
    // Only the year is checked against the range, so a month outside min or max can still be
    // shown, but its out-of-range days render disabled.
    current=current.AddMonths(amount);if(current.Year<min.Year||current.Year>max.Year)return;
    // The updating flag stops the month and year change handlers from each redrawing the grid; a
    // single RenderDays runs after both values are set.
    updating=true;year.Value=current.Year;month.SelectedIndex=current.Month-1;updating=false;RenderDays();
  }
  void RenderDays(){
    // Old cells are disposed as well as removed so each redraw does not leak window handles.
    days.SuspendLayout();while(days.Controls.Count>0){Control existing=days.Controls[0];days.Controls.Remove(existing);existing.Dispose();}
    string[] names={"Pzt","Sal","Çar","Per","Cum","Cmt","Paz"};
    for(int column=0;column<7;column++)days.Controls.Add(new Label{Text=names[column],TextAlign=ContentAlignment.MiddleCenter,Dock=DockStyle.Fill,Margin=Padding.Empty},column,0);
    // DayOfWeek counts Sunday as 0, so adding 6 mod 7 makes Monday the first column to match the
    // names row. A month starting on Sunday gets offset 6.
    int currentYear=(int)year.Value,currentMonth=month.SelectedIndex+1,offset=((int)new DateTime(currentYear,currentMonth,1).DayOfWeek+6)%7;
    for(int day=1;day<=DateTime.DaysInMonth(currentYear,currentMonth);day++){
      DateTime current=new DateTime(currentYear,currentMonth,day);int position=offset+day-1;Button button=new Button{Text=day.ToString(CultureInfo.InvariantCulture),AccessibleName=current.ToString("dd MMMM yyyy dddd",TurkishDateTimePicker.Turkish),Dock=DockStyle.Fill,Margin=new Padding(1),FlatStyle=FlatStyle.Flat,Enabled=current>=min.Date&&current<=max.Date,BackColor=current==selected.Date?Color.LightSteelBlue:Color.White,Tag=current};
      button.FlatAppearance.BorderSize=0;button.Click+=delegate(object sender,EventArgs e){choose((DateTime)((Button)sender).Tag);};
      // Row 0 holds the weekday names, so day cells start at row 1. With offset 6, day 31 lands at
      // position 36, column 1, row 6, the last of the seven rows.
      days.Controls.Add(button,position%7,position/7+1);
    }
    days.ResumeLayout();
  }
};

public sealed class UblDraftMetadata{public int Format;public string Profile="",InvoiceType="",ReferenceNumber="",ReferenceDate="",DriverFirstName="",DriverLastName="",DriverIdentity="";public DateTime IssueDate;}

public static class UblDraftFields{
 /// <summary>
 /// Empty saved fields fall back to defaults: profile TEMELFATURA, invoice type IADE for a purchase
 /// return source and SATIS otherwise, and the snapshot's source date when no issue date is stored.
 /// </summary>
 public static UblPreparationOptions Options(EDocumentRecord doc,string number){
  UblDraftMetadata d=doc.Ubl??new UblDraftMetadata();EInvoiceDraft p=WireJson.Decode<EInvoiceDraft>(doc.Snapshot);
  return new UblPreparationOptions{Number=number,Profile=string.IsNullOrEmpty(d.Profile)?"TEMELFATURA":d.Profile,InvoiceType=string.IsNullOrEmpty(d.InvoiceType)?doc.SourceType=="Alış iadesi"?"IADE":"SATIS":d.InvoiceType,IssueDate=d.IssueDate==default(DateTime)?p.SourceDate:d.IssueDate,ReferenceNumber=d.ReferenceNumber,ReferenceDate=d.ReferenceDate,DriverFirstName=d.DriverFirstName,DriverLastName=d.DriverLastName,DriverIdentity=d.DriverIdentity};
 }
 /// <summary>
 /// Returns an empty list when the fields are consistent. A missing metadata block or an
 /// unsupported format stops the checks at once with a single message.
 /// </summary>
 public static List<string> Issues(EDocumentRecord doc){
  List<string> result=new List<string>();UblDraftMetadata d=doc.Ubl;if(d==null){result.Add("Belge alanları eksik.");return result;}
  // Format 0 skips every check; only format 1 is validated field by field.
  if(d.Format==0)return result;if(d.Format!=1){result.Add("Belge alan sürümü desteklenmiyor.");return result;}
  if(d.IssueDate==default(DateTime))result.Add("Belge tarihi eksik.");
  if(doc.Kind=="e-Fatura"&&!new[]{"TEMELFATURA","TICARIFATURA"}.Contains(d.Profile)||doc.Kind=="e-Arşiv"&&d.Profile!="EARSIVFATURA"||doc.Kind=="e-İrsaliye"&&d.Profile!="TEMELIRSALIYE")result.Add("Belge türü ve profili uyuşmuyor.");
  if(doc.Kind!="e-İrsaliye"){
   if(!new[]{"SATIS","ISTISNA","IADE"}.Contains(d.InvoiceType))result.Add("Desteklenmeyen fatura türü.");
   // A purchase return source and the IADE invoice type must appear together or not at all.
   if((doc.SourceType=="Alış iadesi")!=(d.InvoiceType=="IADE"))result.Add("İade kaynağı ile fatura türü uyuşmuyor.");
   if(d.InvoiceType=="IADE"&&(string.IsNullOrWhiteSpace(d.ReferenceNumber)||string.IsNullOrWhiteSpace(d.ReferenceDate)))result.Add("İadede asıl fatura numarası ve tarihi gerekli.");
  }
  // Once either reference field is filled, both are required and the date must parse as
  // yyyy-MM-dd, for example 2024-03-15.
  if(!string.IsNullOrEmpty(d.ReferenceNumber)||!string.IsNullOrEmpty(d.ReferenceDate)){DateTime reference;if(string.IsNullOrWhiteSpace(d.ReferenceNumber)||!DateTime.TryParseExact(d.ReferenceDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out reference))result.Add("Fatura/irsaliye referans numarası ve tarihi eksik/geçersiz.");}
  if(doc.Kind=="e-İrsaliye"){
   if(string.IsNullOrWhiteSpace(d.DriverFirstName))result.Add("Sürücü adı eksik.");if(string.IsNullOrWhiteSpace(d.DriverLastName))result.Add("Sürücü soyadı eksik.");
   // The driver identity must be exactly 11 ASCII digits; a null value fails as well.
   if(d.DriverIdentity==null||d.DriverIdentity.Length!=11||d.DriverIdentity.Any(delegate(char x){return x<'0'||x>'9';}))result.Add("Sürücü kimlik alanı 11 rakam olmalı.");
  }
  return result;
 }
}

public sealed class UblPreparationOptions{
 public string Number,ReferenceNumber,ReferenceDate,InvoiceType="SATIS",Profile="TEMELFATURA",DefaultUnitCode="C62",DriverFirstName,DriverLastName,DriverIdentity;
 public DateTime IssueDate;
 /// <summary>
 /// Unit names match case-insensitively, so "KG" maps to KGM; names not listed fall back to
 /// DefaultUnitCode.
 /// </summary>
 public Dictionary<string,string> Units=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"Adet","C62"},{"Hizmet","C62"},{"Saat","HUR"},{"kg","KGM"},{"Gram","GRM"},{"Metre","MTR"},{"Litre","LTR"}};
}
