using System;
using System.Collections.Generic;
using System.Windows.Forms;

partial class App : Form
{
    private sealed class aq { public Form dialog; }
    private sealed class ap { public DateTime start, end; public List<CapacityOverride> target; }
}
