namespace Bootstrapper
{
    partial class LanguageSelectionDialog
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new LangHelper.SingleAssemblyComponentResourceManager(typeof(LanguageSelectionDialog));
            this.m_languageList = new System.Windows.Forms.ComboBox();
            this.m_okButton = new System.Windows.Forms.Button();
            this.m_cancelButton = new System.Windows.Forms.Button();
            this.m_bottomPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.m_languageLabel = new System.Windows.Forms.Label();
            this.m_languageDropdownPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.m_mainPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.m_splashImage = new System.Windows.Forms.PictureBox();
            this.m_bottomPanel.SuspendLayout();
            this.m_languageDropdownPanel.SuspendLayout();
            this.m_mainPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_splashImage)).BeginInit();
            this.SuspendLayout();
            // 
            // m_languageList
            // 
            resources.ApplyResources(this.m_languageList, "m_languageList");
            this.m_languageList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_languageList.FormattingEnabled = true;
            this.m_languageList.Items.AddRange(new object[] {
            resources.GetString("m_languageList.Items"),
            resources.GetString("m_languageList.Items1")});
            this.m_languageList.Name = "m_languageList";
            this.m_languageList.TabStop = false;
            this.m_languageList.SelectedIndexChanged += new System.EventHandler(this.OnLanguageChanged);
            // 
            // m_okButton
            // 
            resources.ApplyResources(this.m_okButton, "m_okButton");
            this.m_okButton.Name = "m_okButton";
            this.m_okButton.TabStop = false;
            this.m_okButton.UseVisualStyleBackColor = true;
            this.m_okButton.Click += new System.EventHandler(this.OnOkButtonClicked);
            // 
            // m_cancelButton
            // 
            resources.ApplyResources(this.m_cancelButton, "m_cancelButton");
            this.m_cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_cancelButton.Name = "m_cancelButton";
            this.m_cancelButton.TabStop = false;
            this.m_cancelButton.UseVisualStyleBackColor = true;
            this.m_cancelButton.Click += new System.EventHandler(this.OnCancelButtonClicked);
            // 
            // m_bottomPanel
            // 
            resources.ApplyResources(this.m_bottomPanel, "m_bottomPanel");
            this.m_bottomPanel.Controls.Add(this.m_languageLabel);
            this.m_bottomPanel.Controls.Add(this.m_languageDropdownPanel);
            this.m_bottomPanel.Controls.Add(this.m_okButton);
            this.m_bottomPanel.Controls.Add(this.m_cancelButton);
            this.m_bottomPanel.Name = "m_bottomPanel";
            // 
            // m_languageLabel
            // 
            resources.ApplyResources(this.m_languageLabel, "m_languageLabel");
            this.m_languageLabel.Name = "m_languageLabel";
            // 
            // m_languageDropdownPanel
            // 
            resources.ApplyResources(this.m_languageDropdownPanel, "m_languageDropdownPanel");
            this.m_languageDropdownPanel.Controls.Add(this.m_languageList);
            this.m_languageDropdownPanel.Name = "m_languageDropdownPanel";
            // 
            // m_mainPanel
            // 
            resources.ApplyResources(this.m_mainPanel, "m_mainPanel");
            this.m_mainPanel.Controls.Add(this.m_splashImage);
            this.m_mainPanel.Controls.Add(this.m_bottomPanel);
            this.m_mainPanel.Name = "m_mainPanel";
            // 
            // m_splashImage
            // 
            resources.ApplyResources(this.m_splashImage, "m_splashImage");
            this.m_splashImage.Name = "m_splashImage";
            this.m_splashImage.TabStop = false;
            // 
            // LanguageSelectionDialog
            // 
            this.AcceptButton = this.m_okButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.m_cancelButton;
            this.ControlBox = false;
            this.Controls.Add(this.m_mainPanel);
            this.Name = "LanguageSelectionDialog";
            this.ShowIcon = false;
            this.m_bottomPanel.ResumeLayout(false);
            this.m_bottomPanel.PerformLayout();
            this.m_languageDropdownPanel.ResumeLayout(false);
            this.m_mainPanel.ResumeLayout(false);
            this.m_mainPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_splashImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ComboBox m_languageList;
        private System.Windows.Forms.Button m_okButton;
        private System.Windows.Forms.Button m_cancelButton;
        private System.Windows.Forms.PictureBox m_splashImage;
        private System.Windows.Forms.FlowLayoutPanel m_bottomPanel;
        private System.Windows.Forms.Label m_languageLabel;
        private System.Windows.Forms.FlowLayoutPanel m_mainPanel;
        private System.Windows.Forms.FlowLayoutPanel m_languageDropdownPanel;
    }
}
