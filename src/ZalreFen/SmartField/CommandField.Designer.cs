namespace ZalreFen.SmartField
{
	/// <summary>
	/// Class CommandField.
	/// Implements the <see cref="ContactBaseControl" />
	/// </summary>
	/// <seealso cref="ContactBaseControl" />
	public partial  class CommandField
	{
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.btnCalculate = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// btnCalculate
			//
			this.btnCalculate.Dock = System.Windows.Forms.DockStyle.Fill;
			this.btnCalculate.Location = new System.Drawing.Point(0, 0);
			this.btnCalculate.Name = "btnCalculate";
			this.btnCalculate.Size = new System.Drawing.Size(76, 23);
			this.btnCalculate.TabIndex = 0;
			this.btnCalculate.Text = "Command";
			this.btnCalculate.UseVisualStyleBackColor = true;
			this.btnCalculate.Click += new System.EventHandler(this.btnCalculate_Click);
			//
			// CommandField
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.btnCalculate);
			this.Name = "CommandField";
			this.Size = new System.Drawing.Size(76, 23);
			this.ResumeLayout(false);
		}
	}
}
