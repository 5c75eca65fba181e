using System.Windows.Forms;

partial class App
{
    void WireVatZeroToggle(CheckBox zero,NumericUpDown rate){
        // The syncing flag stops each handler from re-entering the other when it sets the paired
        // control.
        bool syncing=false;decimal previous=0;
        // Unchecking with no earlier positive rate re-checks the box and focuses the rate, so the
        // user enters a value instead.
        zero.CheckedChanged+=(s,e)=>{if(syncing)return;syncing=true;try{if(zero.Checked){if(rate.Value>0)previous=rate.Value;rate.Value=0;}else if(previous>0)rate.Value=previous;else{zero.Checked=true;rate.Focus();}}finally{syncing=false;}};
        rate.ValueChanged+=(s,e)=>{if(syncing)return;syncing=true;try{zero.Checked=rate.Value==0;if(rate.Value>0)previous=rate.Value;}finally{syncing=false;}};
    }
}
