/*
 * Dialog that edits an engine actor's EditorVisibleOnly flag and Team: Load copies both into the
 * controls, and OK writes them back before closing, while Cancel closes without touching the
 * actor. With a null actor the controls keep their defaults and OK still returns DialogResult.OK.
 */
using System;
using System.Windows.Forms;

namespace DEditor
{
	public partial class ActorPropertiesForm : Form
	{
		protected PelsaLor.DEngine.Actor actor = null;
		public PelsaLor.DEngine.Actor Actor
		{
			get { return actor; }
			set { actor = value; }
		}

		public ActorPropertiesForm(PelsaLor.DEngine.Actor _actor)
		{
			actor = _actor;

			InitializeComponent();
		}

		private void ActorPropertiesForm_Load(object sender, EventArgs e)
		{
			if (actor != null)
			{
				chkActorEditorVisibleOnly.Checked = actor.EditorVisibleOnly;
				// Setting NumericUpDown.Value outside its Minimum to Maximum range (1 to 12 in the
				// designer) throws ArgumentOutOfRangeException, so a Team outside that range fails
				// here.
				numTeam.Value = actor.Team;
			}
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			if (actor != null)
			{
				actor.EditorVisibleOnly = chkActorEditorVisibleOnly.Checked;
				actor.Team = (int)numTeam.Value;
			}

			DialogResult = DialogResult.OK;
			Close();
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing
				&& components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}
	}
}
