using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

partial class App : Form
{
    /// <summary>Printer, paper and direction kept per document kind under the preference key "printer:" + kind.</summary>
    public sealed class PrintProfile { public string Printer, Paper, Direction; public decimal Width, Height; }
}
