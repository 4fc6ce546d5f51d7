namespace RenroLix {
    partial class 窗口_自动升级 {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox 编辑框_更新日志;
        private System.Windows.Forms.Label 标签_提示_下载版本;
        private System.Windows.Forms.Label 标签_下载版本;
        private System.Windows.Forms.Label 标签_下载进度;
        private System.Windows.Forms.Label 标签_提示_下载进度;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(窗口_自动升级));
            this.编辑框_更新日志 = new System.Windows.Forms.TextBox();
            this.标签_提示_下载版本 = new System.Windows.Forms.Label();
            this.标签_下载版本 = new System.Windows.Forms.Label();
            this.标签_下载进度 = new System.Windows.Forms.Label();
            this.标签_提示_下载进度 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // 编辑框_更新日志
            // 
            this.编辑框_更新日志.BackColor = System.Drawing.Color.White;
            this.编辑框_更新日志.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.编辑框_更新日志.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.编辑框_更新日志.ForeColor = System.Drawing.Color.Black;
            this.编辑框_更新日志.Location = new System.Drawing.Point(12, 62);
            this.编辑框_更新日志.Multiline = true;
            this.编辑框_更新日志.Name = "编辑框_更新日志";
            this.编辑框_更新日志.ReadOnly = true;
            this.编辑框_更新日志.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.编辑框_更新日志.Size = new System.Drawing.Size(404, 128);
            this.编辑框_更新日志.TabIndex = 1;
            // 
            // 标签_提示_下载版本
            // 
            this.标签_提示_下载版本.AutoSize = true;
            this.标签_提示_下载版本.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.标签_提示_下载版本.Location = new System.Drawing.Point(12, 10);
            this.标签_提示_下载版本.Name = "标签_提示_下载版本";
            this.标签_提示_下载版本.Size = new System.Drawing.Size(92, 17);
            this.标签_提示_下载版本.TabIndex = 3;
            this.标签_提示_下载版本.Text = "正在下载版本：";
            // 
            // 标签_下载版本
            // 
            this.标签_下载版本.AutoSize = true;
            this.标签_下载版本.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.标签_下载版本.ForeColor = System.Drawing.Color.Red;
            this.标签_下载版本.Location = new System.Drawing.Point(107, 10);
            this.标签_下载版本.Name = "标签_下载版本";
            this.标签_下载版本.Size = new System.Drawing.Size(87, 17);
            this.标签_下载版本.TabIndex = 4;
            this.标签_下载版本.Text = "0.0000.0000.0";
            // 
            // 标签_下载进度
            // 
            this.标签_下载进度.AutoSize = true;
            this.标签_下载进度.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.标签_下载进度.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(0)))));
            this.标签_下载进度.Location = new System.Drawing.Point(107, 36);
            this.标签_下载进度.Name = "标签_下载进度";
            this.标签_下载进度.Size = new System.Drawing.Size(298, 17);
            this.标签_下载进度.TabIndex = 9;
            this.标签_下载进度.Text = "正在关闭主程序，请勿重复运行  等待下载中...请稍候...";
            // 
            // 标签_提示_下载进度
            // 
            this.标签_提示_下载进度.AutoSize = true;
            this.标签_提示_下载进度.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.标签_提示_下载进度.Location = new System.Drawing.Point(12, 36);
            this.标签_提示_下载进度.Name = "标签_提示_下载进度";
            this.标签_提示_下载进度.Size = new System.Drawing.Size(92, 17);
            this.标签_提示_下载进度.TabIndex = 10;
            this.标签_提示_下载进度.Text = "当前下载进度：";
            // 
            // 窗口_自动升级
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(428, 203);
            this.Controls.Add(this.标签_提示_下载进度);
            this.Controls.Add(this.标签_下载进度);
            this.Controls.Add(this.标签_下载版本);
            this.Controls.Add(this.标签_提示_下载版本);
            this.Controls.Add(this.编辑框_更新日志);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "窗口_自动升级";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "FAFAFA缩水 自动升级";
            this.Shown += new System.EventHandler(this.窗口_自动升级_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
