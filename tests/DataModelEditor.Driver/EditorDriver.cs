// Test helper: starts the data-model editor's own Main in this process and, whenever the editor is
// idle, acts on its top window: a dialog gets the next input (values split at '|' go into its
// combo and text boxes in tab order, then OK), a message box is printed and closed, and once the
// inputs are used up and no dialog runs, the main window's bounds and tree are printed and it is closed.
// Usage: mono EditorDriver.exe [input...] -- [editor arguments...]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Korzh.EasyQuery.WinForms.ModelEditor;

static class EditorDriver
{
    private static Queue<string> inputs;
    private static Form answered;

    [STAThread]
    static void Main(string[] args)
    {
        int separator = Array.IndexOf(args, "--");
        inputs = new Queue<string>(args.Take(separator));
        Application.Idle += OnIdle;
        typeof(ModelEditorForm).Assembly.EntryPoint.Invoke(null, new object[] { args.Skip(separator + 1).ToArray() });
    }

    private static void OnIdle(object sender, EventArgs e)
    {
        Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
        // A closed dialog may stay on top for one more idle moment.
        if (form == null || form == answered)
            return;
        answered = form;

        if (form is ModelEditorForm)
        {
            // Idle moments inside a dialog's loop (the wizard is still running) don't count.
            if (inputs.Count > 0 || new StackTrace().GetFrames().Any(f => f.GetMethod().Name == "ShowDialog"))
            {
                answered = null;
                return;
            }
            Console.WriteLine("Bounds: " + form.Bounds);
            foreach (TreeView tree in AllControls(form).OfType<TreeView>())
                PrintNodes(tree.Nodes, "");
            form.Close();
        }
        else if (form.GetType().Name == "MessageBoxForm")
        {
            foreach (FieldInfo field in form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)))
                Console.WriteLine("Message: " + field.GetValue(form));
            form.Close();
        }
        else if (inputs.Count > 0)
        {
            string[] values = inputs.Dequeue().Split('|');
            Control[] boxes = form.Controls.Cast<Control>().Where(c => c is TextBox || c is ComboBox).OrderBy(c => c.TabIndex).ToArray();
            for (int i = 0; i < values.Length; i++)
            {
                if (boxes[i] is ComboBox comboBox)
                    comboBox.SelectedIndex = comboBox.FindStringExact(values[i]);
                else
                    boxes[i].Text = values[i];
            }
            ((Button)form.AcceptButton).PerformClick();
        }
    }

    private static IEnumerable<Control> AllControls(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
    }

    private static void PrintNodes(TreeNodeCollection nodes, string indent)
    {
        foreach (TreeNode node in nodes)
        {
            Console.WriteLine(indent + node.Text);
            PrintNodes(node.Nodes, indent + "  ");
        }
    }
}
