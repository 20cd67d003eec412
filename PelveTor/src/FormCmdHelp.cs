/*
 * Shows a read-only help text, loaded from the form's resources, in a window whose Close button
 * closes it.
 */
using System;
using System.Windows.Forms;

namespace PelveTor
{
    public partial class FormCmdHelp : Form
    {
        public FormCmdHelp()
        {
            InitializeComponent();
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

    }
}
