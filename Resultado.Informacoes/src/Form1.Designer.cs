namespace Resultado.Informacoes
{
    partial class Form1
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            btMatarProcessos = new Button();
            button2 = new Button();
            button3 = new Button();
            button4 = new Button();
            button5 = new Button();
            button6 = new Button();
            button7 = new Button();
            button8 = new Button();
            button9 = new Button();
            button16 = new Button();
            button17 = new Button();
            button19 = new Button();
            button18 = new Button();
            notifyIcon = new NotifyIcon(components);
            contextMenuStrip = new ContextMenuStrip(components);
            restaurarToolStripMenuItem = new ToolStripMenuItem();
            sairToolStripMenuItem = new ToolStripMenuItem();
            button21 = new Button();
            lblMain = new Label();
            button22 = new Button();
            lblReset = new Label();
            lblWait = new Label();
            lblTotalRegistros = new Label();
            contextMenuStrip.SuspendLayout();
            SuspendLayout();
            // 
            // btMatarProcessos
            // 
            btMatarProcessos.Location = new Point(297, 9);
            btMatarProcessos.Name = "btMatarProcessos";
            btMatarProcessos.Size = new Size(151, 23);
            btMatarProcessos.TabIndex = 0;
            btMatarProcessos.Text = "MatarProcessos";
            btMatarProcessos.UseVisualStyleBackColor = true;
            btMatarProcessos.Click += btMatarProcessos_Click;
            // 
            // button2
            // 
            button2.Location = new Point(467, 67);
            button2.Name = "button2";
            button2.Size = new Size(151, 23);
            button2.TabIndex = 2;
            button2.Text = "Executar GL";
            button2.UseVisualStyleBackColor = true;
            button2.Click += button2_Click;
            // 
            // button3
            // 
            button3.Location = new Point(467, 96);
            button3.Name = "button3";
            button3.Size = new Size(151, 23);
            button3.TabIndex = 3;
            button3.Text = "Executar ML";
            button3.UseVisualStyleBackColor = true;
            button3.Click += button3_Click;
            // 
            // button4
            // 
            button4.Location = new Point(467, 125);
            button4.Name = "button4";
            button4.Size = new Size(151, 23);
            button4.TabIndex = 4;
            button4.Text = "Executar GLC";
            button4.UseVisualStyleBackColor = true;
            button4.Click += button4_Click;
            // 
            // button5
            // 
            button5.Location = new Point(467, 154);
            button5.Name = "button5";
            button5.Size = new Size(151, 23);
            button5.TabIndex = 5;
            button5.Text = "Executar IL";
            button5.UseVisualStyleBackColor = true;
            button5.Click += button5_Click;
            // 
            // button6
            // 
            button6.Location = new Point(467, 183);
            button6.Name = "button6";
            button6.Size = new Size(151, 23);
            button6.TabIndex = 6;
            button6.Text = "Executar MPATP";
            button6.UseVisualStyleBackColor = true;
            button6.Click += button6_Click;
            // 
            // button7
            // 
            button7.Location = new Point(467, 9);
            button7.Name = "button7";
            button7.Size = new Size(151, 23);
            button7.TabIndex = 7;
            button7.Text = "Executar INI";
            button7.UseVisualStyleBackColor = true;
            button7.Click += button7_Click;
            // 
            // button8
            // 
            button8.Location = new Point(467, 38);
            button8.Name = "button8";
            button8.Size = new Size(151, 23);
            button8.TabIndex = 8;
            button8.Text = "Executar MGL";
            button8.UseVisualStyleBackColor = true;
            button8.Click += button8_Click;
            // 
            // button9
            // 
            button9.Location = new Point(467, 212);
            button9.Name = "button9";
            button9.Size = new Size(151, 23);
            button9.TabIndex = 9;
            button9.Text = "Executar TODOS";
            button9.UseVisualStyleBackColor = true;
            button9.Click += button9_Click;
            // 
            // button16
            // 
            button16.Location = new Point(297, 151);
            button16.Name = "button16";
            button16.Size = new Size(151, 23);
            button16.TabIndex = 17;
            button16.Text = "Criar Path TODOS";
            button16.UseVisualStyleBackColor = true;
            button16.Click += button16_Click;
            // 
            // button17
            // 
            button17.Location = new Point(297, 122);
            button17.Name = "button17";
            button17.Size = new Size(151, 23);
            button17.TabIndex = 18;
            button17.Text = "Reiniciar";
            button17.UseVisualStyleBackColor = true;
            button17.Click += button17_Click;
            // 
            // button19
            // 
            button19.Location = new Point(297, 38);
            button19.Name = "button19";
            button19.Size = new Size(151, 23);
            button19.TabIndex = 20;
            button19.Text = "Inicializar";
            button19.UseVisualStyleBackColor = true;
            button19.Click += button19_Click;
            // 
            // button18
            // 
            button18.Location = new Point(297, 67);
            button18.Name = "button18";
            button18.Size = new Size(151, 23);
            button18.TabIndex = 21;
            button18.Text = "ContadorRegistrosFila";
            button18.UseVisualStyleBackColor = true;
            button18.Click += button18_Click_1;
            // 
            // notifyIcon
            // 
            notifyIcon.ContextMenuStrip = contextMenuStrip;
            notifyIcon.Icon = (Icon)resources.GetObject("notifyIcon.Icon");
            notifyIcon.Text = "notifyIcon";
            notifyIcon.Visible = true;
            notifyIcon.DoubleClick += notifyIcon_DoubleClick;
            // 
            // contextMenuStrip
            // 
            contextMenuStrip.Items.AddRange(new ToolStripItem[] { restaurarToolStripMenuItem, sairToolStripMenuItem });
            contextMenuStrip.Name = "contextMenuStrip";
            contextMenuStrip.Size = new Size(124, 48);
            // 
            // restaurarToolStripMenuItem
            // 
            restaurarToolStripMenuItem.Name = "restaurarToolStripMenuItem";
            restaurarToolStripMenuItem.Size = new Size(123, 22);
            restaurarToolStripMenuItem.Text = "Restaurar";
            restaurarToolStripMenuItem.Click += restaurarToolStripMenuItem_Click;
            // 
            // sairToolStripMenuItem
            // 
            sairToolStripMenuItem.Name = "sairToolStripMenuItem";
            sairToolStripMenuItem.Size = new Size(123, 22);
            sairToolStripMenuItem.Text = "Sair";
            sairToolStripMenuItem.Click += sairToolStripMenuItem_Click;
            // 
            // button21
            // 
            button21.Location = new Point(467, 297);
            button21.Name = "button21";
            button21.Size = new Size(57, 29);
            button21.TabIndex = 23;
            button21.Text = "button21";
            button21.UseVisualStyleBackColor = true;
            button21.Click += button21_Click;
            // 
            // lblMain
            // 
            lblMain.AutoSize = true;
            lblMain.Location = new Point(17, 13);
            lblMain.Name = "lblMain";
            lblMain.Size = new Size(10, 15);
            lblMain.TabIndex = 24;
            lblMain.Text = ".";
            // 
            // button22
            // 
            button22.Location = new Point(297, 93);
            button22.Name = "button22";
            button22.Size = new Size(151, 23);
            button22.TabIndex = 25;
            button22.Text = "Finalizar";
            button22.UseVisualStyleBackColor = true;
            button22.Click += button22_Click;
            // 
            // lblReset
            // 
            lblReset.AutoSize = true;
            lblReset.Location = new Point(17, 37);
            lblReset.Name = "lblReset";
            lblReset.Size = new Size(10, 15);
            lblReset.TabIndex = 26;
            lblReset.Text = ".";
            // 
            // lblWait
            // 
            lblWait.AutoSize = true;
            lblWait.Location = new Point(17, 67);
            lblWait.Name = "lblWait";
            lblWait.Size = new Size(10, 15);
            lblWait.TabIndex = 27;
            lblWait.Text = ".";
            // 
            // lblTotalRegistros
            // 
            lblTotalRegistros.AutoSize = true;
            lblTotalRegistros.Location = new Point(17, 96);
            lblTotalRegistros.Name = "lblTotalRegistros";
            lblTotalRegistros.Size = new Size(10, 15);
            lblTotalRegistros.TabIndex = 28;
            lblTotalRegistros.Text = ".";
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(623, 285);
            Controls.Add(lblTotalRegistros);
            Controls.Add(lblWait);
            Controls.Add(lblReset);
            Controls.Add(button22);
            Controls.Add(lblMain);
            Controls.Add(button21);
            Controls.Add(button18);
            Controls.Add(button19);
            Controls.Add(button17);
            Controls.Add(button16);
            Controls.Add(button9);
            Controls.Add(button8);
            Controls.Add(button7);
            Controls.Add(button6);
            Controls.Add(button5);
            Controls.Add(button4);
            Controls.Add(button3);
            Controls.Add(button2);
            Controls.Add(btMatarProcessos);
            MaximizeBox = false;
            Name = "Form1";
            Text = "Informações";
            FormClosing += Form1_FormClosing;
            contextMenuStrip.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private Button btMatarProcessos;
        private Button button2;
        private Button button3;
        private Button button4;
        private Button button5;
        private Button button6;
        private Button button7;
        private Button button8;
        private Button button9;
        private Button button16;
        private Button button17;
        private Button button19;
        private Button button18;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem restaurarToolStripMenuItem;
        private ToolStripMenuItem sairToolStripMenuItem;
        private Button button21;
        private Label lblMain;
        private Button button22;
        private Label lblReset;
        private Label lblWait;
        private Label lblTotalRegistros;
    }
}
