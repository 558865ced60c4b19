/*
 * Asks the operator for the scores a tool did not leave in a readable form: one number field per
 * metric, with the raw log (and the result link, when there is one) a click away. OK refuses an
 * empty or non-numeric field; Skip drops the run.
 */
using System.Diagnostics;
using System.Globalization;

namespace ReviewBench;

public sealed class ManualEntryForm : Form
{
    private readonly TextBox[] _fields;
    private double[]? _values;

    private ManualEntryForm(string benchmark, string[] metricNames, string logPath, string? link)
    {
        Text = $"{benchmark}: enter the scores";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(10), Dock = DockStyle.Fill };
        var intro = new Label
        {
            AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(3, 3, 3, 10),
            Text = $"Review Bench could not read the {benchmark} score. Read it off the tool's window or its log and type it below, or skip this run.",
        };
        grid.Controls.Add(intro, 0, 0);
        grid.SetColumnSpan(intro, 2);

        _fields = new TextBox[metricNames.Length];
        for (var i = 0; i < metricNames.Length; i++)
        {
            grid.Controls.Add(new Label { Text = metricNames[i], AutoSize = true, Anchor = AnchorStyles.Left }, 0, i + 1);
            grid.Controls.Add(_fields[i] = new TextBox { Width = 160 }, 1, i + 1);
        }

        var links = new FlowLayoutPanel { AutoSize = true };
        links.Controls.Add(Link("Open the raw log", logPath));
        if (!string.IsNullOrEmpty(link)) links.Controls.Add(Link("Open the result page", link!));
        grid.Controls.Add(links, 0, metricNames.Length + 1);
        grid.SetColumnSpan(links, 2);

        var ok = new Button { Text = "OK", AutoSize = true };
        var skip = new Button { Text = "Skip", AutoSize = true, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => Accept();
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.AddRange([skip, ok]);
        grid.Controls.Add(buttons, 0, metricNames.Length + 2);
        grid.SetColumnSpan(buttons, 2);
        AcceptButton = ok;
        CancelButton = skip;
        Controls.Add(grid);
    }

    /// <summary>The numbers in metric order, or null when the operator skipped the run.</summary>
    public static double[]? Ask(IWin32Window owner, string benchmark, string[] metricNames, string logPath, string? link)
    {
        using var form = new ManualEntryForm(benchmark, metricNames, logPath, link);
        return form.ShowDialog(owner) == DialogResult.OK ? form._values : null;
    }

    private void Accept()
    {
        var values = new double[_fields.Length];
        for (var i = 0; i < _fields.Length; i++)
        {
            if (!double.TryParse(_fields[i].Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
            {
                MessageBox.Show(this, "Enter a number for every score, or Skip this run.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _fields[i].Focus();
                return;
            }
        }
        _values = values;
        DialogResult = DialogResult.OK;
    }

    private LinkLabel Link(string text, string target)
    {
        var label = new LinkLabel { Text = text, AutoSize = true };
        label.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
            {
                MessageBox.Show(this, $"Could not open {target}: {ex.Message}", Text);
            }
        };
        return label;
    }
}
