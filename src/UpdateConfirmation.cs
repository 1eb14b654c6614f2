/*
 * Builds a fixed dialog in code: a summary line, a list of the components to update, and two
 * buttons whose DialogResult values close the form. Its texts come from Program.rm and from the
 * manifest's localized Title, so the dialog follows the current UI culture. AcceptButton and
 * CancelButton tie the Enter and Escape keys to the two buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyteTia
{
	// Asks the user to update (OK) or to skip the update (Cancel).
	public class UpdateConfirmation : System.Windows.Forms.Form
	{
		public UpdateConfirmation(Manifest manifest, int iTotalComponents, long lTotalSize)
		{
			Label lblSummary = new Label();
			// The size is rounded up to whole kilobytes: 1 byte gives 1, 1024 gives 1 and 1025
			// gives 2. The count and the kilobytes are passed as the first and second format
			// arguments.
			lblSummary.Text = String.Format(Program.rm.GetString("ConfirmUpdate"), iTotalComponents, (lTotalSize + 1023) / 1024);
			lblSummary.SetBounds(12, 12, 376, 20);

			ListBox lstComponents = new ListBox();
			AddComponents(lstComponents, manifest.Components);
			lstComponents.SetBounds(12, 36, 376, 100);

			Button btnUpdate = new Button();
			btnUpdate.Text = Program.rm.GetString("Update");
			btnUpdate.DialogResult = DialogResult.OK;
			btnUpdate.SetBounds(188, 146, 100, 25);

			Button btnSkip = new Button();
			btnSkip.Text = Program.rm.GetString("Skip");
			btnSkip.DialogResult = DialogResult.Cancel;
			btnSkip.SetBounds(294, 146, 94, 25);

			this.Controls.AddRange(new Control[] { lblSummary, lstComponents, btnUpdate, btnSkip });
			this.AcceptButton = btnUpdate;
			this.CancelButton = btnSkip;
			this.ClientSize = new Size(400, 183);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = Program.GetLocalizedString(manifest.StringTable.Title);
		}

		// Lists the components flagged for update, dependencies included
		private void AddComponents(ListBox lstComponents, Component[] components)
		{
			if (components == null)
			{
				return;
			}
			foreach (Component component in components)
			{
				if (component.Update)
				{
					lstComponents.Items.Add(Program.GetLocalizedString(component.Name));
				}
				// The recursion also runs below components that are not flagged, so a flagged
				// dependency under an unflagged parent is still listed. A null Components array
				// ends that branch.
				AddComponents(lstComponents, component.Components);
			}
		}
	}
}
