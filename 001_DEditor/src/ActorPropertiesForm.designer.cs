using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DEditor
{
	partial class ActorPropertiesForm
	{
		private GroupBox grpActorProperties;
		private NumericUpDown numTeam;
		private Label lblTeam;
		private CheckBox chkActorEditorVisibleOnly;
		private Button btnOK;
		private Button btnCancel;

		private IContainer components = null;

		#region Windows Form Designer Generated Code

		private void InitializeComponent()
		{
			this.grpActorProperties = new GroupBox();
			this.numTeam = new NumericUpDown();
			this.lblTeam = new Label();
			this.chkActorEditorVisibleOnly = new CheckBox();
			this.btnOK = new Button();
			this.btnCancel = new Button();
			this.grpActorProperties.SuspendLayout();
			((ISupportInitialize)(this.numTeam)).BeginInit();
			this.SuspendLayout();
			this.grpActorProperties.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
			this.grpActorProperties.Controls.Add(this.numTeam);
			this.grpActorProperties.Controls.Add(this.lblTeam);
			this.grpActorProperties.Controls.Add(this.chkActorEditorVisibleOnly);
			this.grpActorProperties.Location = new Point(12, 12);
			this.grpActorProperties.Name = "grpActorProperties";
			this.grpActorProperties.Size = new Size(203, 78);
			this.grpActorProperties.TabIndex = 3;
			this.grpActorProperties.TabStop = false;
			this.grpActorProperties.Text = "Actor Properties";
			this.numTeam.Location = new Point(97, 19);
			this.numTeam.Maximum = new decimal(new int[] {
            12,
            0,
            0,
            0});
			this.numTeam.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numTeam.Name = "numTeam";
			this.numTeam.Size = new Size(63, 20);
			this.numTeam.TabIndex = 2;
			this.numTeam.TabStop = false;
			this.numTeam.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.lblTeam.AutoSize = true;
			this.lblTeam.Location = new Point(6, 21);
			this.lblTeam.Name = "lblTeam";
			this.lblTeam.Size = new Size(85, 13);
			this.lblTeam.TabIndex = 1;
			this.lblTeam.Text = "Color and Team:";
			this.chkActorEditorVisibleOnly.AutoSize = true;
			this.chkActorEditorVisibleOnly.Location = new Point(6, 45);
			this.chkActorEditorVisibleOnly.Name = "chkActorEditorVisibleOnly";
			this.chkActorEditorVisibleOnly.Size = new Size(104, 17);
			this.chkActorEditorVisibleOnly.TabIndex = 0;
			this.chkActorEditorVisibleOnly.Text = "Invisible in-game";
			this.chkActorEditorVisibleOnly.UseVisualStyleBackColor = true;
			this.btnOK.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.btnOK.Location = new Point(59, 96);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new Size(75, 23);
			this.btnOK.TabIndex = 6;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			this.btnCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.btnCancel.Location = new Point(140, 96);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new Size(75, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(227, 131);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.grpActorProperties);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ActorPropertiesForm";
			this.ShowIcon = false;
			this.SizeGripStyle = SizeGripStyle.Hide;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Edit Actor Properties";
			this.Load += new System.EventHandler(this.ActorPropertiesForm_Load);
			this.grpActorProperties.ResumeLayout(false);
			this.grpActorProperties.PerformLayout();
			((ISupportInitialize)(this.numTeam)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
