using System.Linq;
using System.Windows.Forms;

partial class App
{
    /// <summary>
    /// KeyPreview lets the form see keys before the focused control, so Escape and Ctrl+S work from
    /// any field.
    /// </summary>
    void GuardEditor(Form d){
        d.KeyPreview=true;
        // SuppressKeyPress stops the S from also reaching a focused text box after the save button
        // is clicked.
        d.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Escape){d.Close();e.Handled=true;}if(e.Control&&e.KeyCode==Keys.S){var save=FindButtons(d).FirstOrDefault(x=>x.Text=="Kaydet"||x.Text=="Belgeyi kaydet");if(save!=null)save.PerformClick();e.Handled=true;e.SuppressKeyPress=true;}};
    }
    /// <summary>
    /// Searches nested containers depth-first, because save buttons sit inside panels rather than
    /// directly on the form.
    /// </summary>
    System.Collections.Generic.IEnumerable<Button> FindButtons(Control root){foreach(Control c in root.Controls){if(c is Button b)yield return b;foreach(var child in FindButtons(c))yield return child;}}
}
