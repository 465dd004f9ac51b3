/*
 * Loads a two-level folder tree of video caches into one DataTable (videodt), shows it as a
 * collapsible list, and writes renamed output: a cover image per collection and one merged MP4 per
 * episode. Each subfolder of the source root becomes a title row. Each subfolder below that is an
 * episode folder read through its entry.json, and it gives one item row followed by one file row
 * per media file. The grid is only ever bound to a filtered snapshot from GetDataView, so every
 * change to videodt is followed by rebinding. startbtn_Click walks videodt in row order on a
 * background thread, downloading covers for title rows and running ffmpeg for item rows, and it
 * posts status changes back to the UI thread through Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using 哔哩哔哩视频重命名.Properties;

namespace 哔哩哔哩视频重命名
{
    /// <summary>
    /// Holds the designer-built controls, the videodt model and every handler. Apart from the
    /// control values, the only state kept between clicks is videodt, plus psi while processing
    /// runs.
    /// </summary>
    public class MainForm : Form
    {
        #region 控件
        private System.Windows.Forms.Button startbtn;
        private System.Windows.Forms.TextBox openpathtb;
        private System.Windows.Forms.Button selectpathbtn;
        private System.Windows.Forms.FolderBrowserDialog openpathfbd;
        private System.Windows.Forms.Button selectsavepathbtn;
        private System.Windows.Forms.TextBox savepathtb;
        private System.Windows.Forms.FolderBrowserDialog savepathfbd;
        private System.Windows.Forms.Button loadbtn;
        /// <summary>
        /// Bound to snapshot tables from GetDataView, never to videodt directly, so a grid row
        /// index is a position in the filtered copy and not in videodt.
        /// </summary>
        private System.Windows.Forms.DataGridView videogv;
        private System.Windows.Forms.Label prolab;
        /// <summary>
        /// Shows finished/total item rows: 0/n right after loading, then the value of GetProgress
        /// while processing.
        /// </summary>
        private System.Windows.Forms.Label proval;
        /// <summary>
        /// Shows the number of top-level folders after loading, then the current title number while
        /// processing.
        /// </summary>
        private System.Windows.Forms.Label videosval;
        private System.Windows.Forms.Label videoslab;
        private System.Windows.Forms.Button expandbtn;
        private System.Windows.Forms.Button collapsebtn;
        private System.Windows.Forms.Label openpathlab;
        private System.Windows.Forms.Label savepathlab;
        /// <summary>
        /// logocb and videocb pick the two jobs startbtn runs, and at least one must be checked;
        /// their values are passed into the worker when it starts.
        /// </summary>
        private System.Windows.Forms.CheckBox logocb;
        private System.Windows.Forms.CheckBox videocb;
        /// <summary>
        /// Hidden column carrying each row's position in videodt, so the click and formatting
        /// handlers can reach the source row from a filtered grid row.
        /// </summary>
        private System.Windows.Forms.DataGridViewTextBoxColumn 索引;
        private System.Windows.Forms.DataGridViewTextBoxColumn 类型;
        private System.Windows.Forms.DataGridViewTextBoxColumn 显示;
        private System.Windows.Forms.DataGridViewTextBoxColumn Logo地址;
        private System.Windows.Forms.DataGridViewTextBoxColumn Logo路径;
        private System.Windows.Forms.DataGridViewTextBoxColumn 按钮类型;
        private System.Windows.Forms.DataGridViewImageColumn 按钮;
        private System.Windows.Forms.DataGridViewTextBoxColumn 源视频类型;
        private System.Windows.Forms.DataGridViewImageColumn 源视频;
        private System.Windows.Forms.DataGridViewImageColumn 源视频列表;
        private System.Windows.Forms.DataGridViewTextBoxColumn 文本;
        private System.Windows.Forms.DataGridViewTextBoxColumn 处理状态;
        private System.Windows.Forms.DataGridViewTextBoxColumn 源视频路径;
        private System.Windows.Forms.DataGridViewTextBoxColumn 源视频路径保存;
        private System.Windows.Forms.DataGridViewTextBoxColumn 源音频路径;
        private System.Windows.Forms.Button filecollapsebtn;
        private System.Windows.Forms.Button fileexpandbtn;
        private System.Windows.Forms.Button openpathbtn;
        private System.Windows.Forms.Button opensavepathbtn;
        #endregion

        #region 成员
        /// <summary>
        /// InitializeComponent never assigns this, so the null check in Dispose skips it.
        /// </summary>
        private IContainer components = null;
        /// <summary>
        /// ffmpeg路径
        /// </summary>
        private string ffmpegpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        /// <summary>
        /// ffmpeg启动信息
        /// </summary>
        private ProcessStartInfo psi;
        /// <summary>
        /// 视频表
        /// </summary>
        private DataTable videodt = new DataTable();
        /// <summary>
        /// 菜单关闭图片
        /// </summary>
        private static Bitmap expand_img = Resources.expand;
        /// <summary>
        /// 菜单打开图片
        /// </summary>
        private static Bitmap collapse_img = Resources.collapse;
        /// <summary>
        /// 无图片
        /// </summary>

        private static Bitmap empty_img = Resources.empty;
        /// <summary>
        /// mp4
        /// </summary>
        private static Bitmap mp4_img = Resources.mp4;
        /// <summary>
        /// flv
        /// </summary>
        private static Bitmap flv_img = Resources.flv;
        /// <summary>
        /// file
        /// </summary>
        private static Bitmap file_img = Resources.file;
        /// <summary>
        /// 菜单颜色
        /// </summary>
        private Color TitleBackColor = Color.FromArgb(187, 206, 8);
        /// <summary>
        /// Title text color. CellFormatting also uses it as the selection fore color, and
        /// TitleBackColor as the selection back color, so selecting a title row leaves its look
        /// unchanged.
        /// </summary>
        private Color TitleForeColor = Color.FromArgb(255, 255, 255);
        private Color ItemBackColor = Color.FromArgb(255, 255, 255);
        private Color ItemForeColor = Color.FromArgb(68, 68, 68);
        /// <summary>
        /// Fore colors for the 处理状态 cell of item rows, for 处理中, 完成 and 失败 in that order; any other
        /// value, such as 预备, falls back to ItemForeColor.
        /// </summary>
        private Color ItemConvertForeColor = Color.DeepSkyBlue;
        private Color ItemSuccessForeColor = Color.OliveDrab;
        private Color ItemErrorForeColor = Color.Tomato;
        /// <summary>
        /// Selection background shared by item and file rows.
        /// </summary>
        private Color ItemSelectBackColor = Color.FromArgb(230, 230, 230);
        /// <summary>
        /// CellFormatting assigns these same two instances to cells and sets colors on them in
        /// place rather than cloning them.
        /// </summary>
        private DataGridViewCellStyle TitleCellStyle = new DataGridViewCellStyle();
        private DataGridViewCellStyle ItemCellStyle = new DataGridViewCellStyle();
        #endregion

        #region 初始化
        /// <summary>
        /// Defines videodt's fifteen columns, whose names match the grid columns' DataPropertyName
        /// values, then fills the title and item cell styles.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            // Column names double as filter and Select expressions elsewhere (显示=true, 类型='item',
            // 处理状态='完成'), so renaming a column means changing those strings too.
            videodt.Columns.Add(new DataColumn("索引", typeof(int)));
            videodt.Columns.Add(new DataColumn("类型", typeof(string)));
            // The bool that GetDataView filters on; title rows are set true on load and no handler
            // ever changes them, so they always stay visible.
            videodt.Columns.Add(new DataColumn("显示", typeof(bool)));
            videodt.Columns.Add(new DataColumn("Logo地址", typeof(string)));
            videodt.Columns.Add(new DataColumn("Logo路径", typeof(string)));
            videodt.Columns.Add(new DataColumn("按钮类型", typeof(string)));
            // Image columns hold the shared static bitmaps, so rows reference the same Bitmap
            // objects rather than copies.
            videodt.Columns.Add(new DataColumn("按钮", typeof(Image)));
            videodt.Columns.Add(new DataColumn("文本", typeof(string)));
            videodt.Columns.Add(new DataColumn("源视频类型", typeof(string)));
            videodt.Columns.Add(new DataColumn("源视频", typeof(Image)));
            videodt.Columns.Add(new DataColumn("源视频列表", typeof(Image)));
            videodt.Columns.Add(new DataColumn("处理状态", typeof(string)));
            videodt.Columns.Add(new DataColumn("源视频路径", typeof(string)));
            videodt.Columns.Add(new DataColumn("源视频路径保存", typeof(string)));
            videodt.Columns.Add(new DataColumn("源音频路径", typeof(string)));
            // Both styles use the same font, alignment and no-wrap setting and differ only in
            // their colors.
            TitleCellStyle.BackColor = TitleBackColor;
            TitleCellStyle.ForeColor = TitleForeColor;
            TitleCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            TitleCellStyle.Font = new System.Drawing.Font("微软雅黑", 9F);
            TitleCellStyle.WrapMode = DataGridViewTriState.False;
            ItemCellStyle.BackColor = ItemBackColor;
            ItemCellStyle.ForeColor = ItemForeColor;
            ItemCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            ItemCellStyle.Font = new System.Drawing.Font("微软雅黑", 9F);
            ItemCellStyle.WrapMode = DataGridViewTriState.False;
        }
        #endregion

        #region 窗体设计
        /// <summary>
        /// Lays out the designer controls: path rows at the top, load/start buttons and counters
        /// below them, and videogv filling the rest. The grid has no column or row headers, single
        /// full-row selection and editing only from code. Its visible columns are the 按钮 icon, the
        /// two media icons, 文本 (fill) and 处理状态; all the others carry data for the handlers.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.startbtn = new System.Windows.Forms.Button();
            this.openpathtb = new System.Windows.Forms.TextBox();
            this.selectpathbtn = new System.Windows.Forms.Button();
            this.openpathfbd = new System.Windows.Forms.FolderBrowserDialog();
            this.selectsavepathbtn = new System.Windows.Forms.Button();
            this.savepathtb = new System.Windows.Forms.TextBox();
            this.savepathfbd = new System.Windows.Forms.FolderBrowserDialog();
            this.loadbtn = new System.Windows.Forms.Button();
            this.videogv = new System.Windows.Forms.DataGridView();
            this.索引 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.类型 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.显示 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Logo地址 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Logo路径 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.按钮类型 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.按钮 = new System.Windows.Forms.DataGridViewImageColumn();
            this.源视频类型 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.源视频 = new System.Windows.Forms.DataGridViewImageColumn();
            this.源视频列表 = new System.Windows.Forms.DataGridViewImageColumn();
            this.文本 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.处理状态 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.源视频路径 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.源视频路径保存 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.源音频路径 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.prolab = new System.Windows.Forms.Label();
            this.proval = new System.Windows.Forms.Label();
            this.videosval = new System.Windows.Forms.Label();
            this.videoslab = new System.Windows.Forms.Label();
            this.expandbtn = new System.Windows.Forms.Button();
            this.collapsebtn = new System.Windows.Forms.Button();
            this.openpathlab = new System.Windows.Forms.Label();
            this.savepathlab = new System.Windows.Forms.Label();
            this.logocb = new System.Windows.Forms.CheckBox();
            this.videocb = new System.Windows.Forms.CheckBox();
            this.filecollapsebtn = new System.Windows.Forms.Button();
            this.fileexpandbtn = new System.Windows.Forms.Button();
            this.openpathbtn = new System.Windows.Forms.Button();
            this.opensavepathbtn = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.videogv)).BeginInit();
            this.SuspendLayout();
            // 
            // startbtn
            // 
            this.startbtn.ForeColor = System.Drawing.Color.Black;
            this.startbtn.Location = new System.Drawing.Point(661, 64);
            this.startbtn.Name = "startbtn";
            this.startbtn.Size = new System.Drawing.Size(75, 23);
            this.startbtn.TabIndex = 0;
            this.startbtn.Text = "开始处理";
            this.startbtn.UseVisualStyleBackColor = true;
            this.startbtn.Click += new System.EventHandler(this.startbtn_Click);
            // 
            // openpathtb
            // 
            this.openpathtb.ForeColor = System.Drawing.Color.Black;
            this.openpathtb.Location = new System.Drawing.Point(98, 6);
            this.openpathtb.Name = "openpathtb";
            this.openpathtb.ReadOnly = true;
            this.openpathtb.Size = new System.Drawing.Size(461, 21);
            this.openpathtb.TabIndex = 1;
            this.openpathtb.Text = "D:\\AI_Tmp";
            // 
            // selectpathbtn
            // 
            this.selectpathbtn.ForeColor = System.Drawing.Color.Black;
            this.selectpathbtn.Location = new System.Drawing.Point(565, 4);
            this.selectpathbtn.Name = "selectpathbtn";
            this.selectpathbtn.Size = new System.Drawing.Size(56, 23);
            this.selectpathbtn.TabIndex = 2;
            this.selectpathbtn.Text = "选择";
            this.selectpathbtn.UseVisualStyleBackColor = true;
            this.selectpathbtn.Click += new System.EventHandler(this.selectpathbtn_Click);
            // 
            // selectsavepathbtn
            // 
            this.selectsavepathbtn.ForeColor = System.Drawing.Color.Black;
            this.selectsavepathbtn.Location = new System.Drawing.Point(565, 31);
            this.selectsavepathbtn.Name = "selectsavepathbtn";
            this.selectsavepathbtn.Size = new System.Drawing.Size(56, 23);
            this.selectsavepathbtn.TabIndex = 5;
            this.selectsavepathbtn.Text = "选择";
            this.selectsavepathbtn.UseVisualStyleBackColor = true;
            this.selectsavepathbtn.Click += new System.EventHandler(this.selectsavepathbtn_Click);
            // 
            // savepathtb
            // 
            this.savepathtb.ForeColor = System.Drawing.Color.Black;
            this.savepathtb.Location = new System.Drawing.Point(98, 33);
            this.savepathtb.Name = "savepathtb";
            this.savepathtb.ReadOnly = true;
            this.savepathtb.Size = new System.Drawing.Size(461, 21);
            this.savepathtb.TabIndex = 4;
            this.savepathtb.Text = "D:\\AI";
            // 
            // loadbtn
            // 
            this.loadbtn.ForeColor = System.Drawing.Color.Black;
            this.loadbtn.Location = new System.Drawing.Point(580, 64);
            this.loadbtn.Name = "loadbtn";
            this.loadbtn.Size = new System.Drawing.Size(75, 23);
            this.loadbtn.TabIndex = 7;
            this.loadbtn.Text = "加载目录";
            this.loadbtn.UseVisualStyleBackColor = true;
            this.loadbtn.Click += new System.EventHandler(this.loadbtn_Click);
            // 
            // videogv
            // 
            this.videogv.AllowUserToAddRows = false;
            this.videogv.AllowUserToDeleteRows = false;
            this.videogv.AllowUserToOrderColumns = true;
            this.videogv.AllowUserToResizeColumns = false;
            this.videogv.AllowUserToResizeRows = false;
            this.videogv.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.videogv.BackgroundColor = System.Drawing.Color.White;
            this.videogv.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.videogv.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
            this.videogv.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
            this.videogv.ColumnHeadersVisible = false;
            this.videogv.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.索引,
            this.类型,
            this.显示,
            this.Logo地址,
            this.Logo路径,
            this.按钮类型,
            this.按钮,
            this.源视频类型,
            this.源视频,
            this.源视频列表,
            this.文本,
            this.处理状态,
            this.源视频路径,
            this.源视频路径保存,
            this.源音频路径});
            this.videogv.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.videogv.Location = new System.Drawing.Point(0, 111);
            this.videogv.MultiSelect = false;
            this.videogv.Name = "videogv";
            this.videogv.RowHeadersVisible = false;
            this.videogv.RowTemplate.Height = 23;
            this.videogv.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.videogv.ShowCellErrors = false;
            this.videogv.ShowCellToolTips = false;
            this.videogv.ShowEditingIcon = false;
            this.videogv.ShowRowErrors = false;
            this.videogv.Size = new System.Drawing.Size(748, 406);
            this.videogv.TabIndex = 8;
            this.videogv.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.videogv_CellContentClick);
            this.videogv.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.videogv_CellFormatting);
            // 
            // 索引
            // 
            this.索引.DataPropertyName = "索引";
            this.索引.HeaderText = "索引";
            this.索引.Name = "索引";
            this.索引.Visible = false;
            // 
            // 类型
            // 
            this.类型.DataPropertyName = "类型";
            this.类型.HeaderText = "类型";
            this.类型.Name = "类型";
            this.类型.Visible = false;
            // 
            // 显示
            // 
            this.显示.DataPropertyName = "显示";
            this.显示.HeaderText = "显示";
            this.显示.Name = "显示";
            this.显示.Visible = false;
            // 
            // Logo地址
            // 
            this.Logo地址.DataPropertyName = "Logo地址";
            this.Logo地址.HeaderText = "Logo地址";
            this.Logo地址.Name = "Logo地址";
            this.Logo地址.Visible = false;
            // 
            // Logo路径
            // 
            this.Logo路径.DataPropertyName = "Logo路径";
            this.Logo路径.HeaderText = "Logo路径";
            this.Logo路径.Name = "Logo路径";
            this.Logo路径.Visible = false;
            // 
            // 按钮类型
            // 
            this.按钮类型.DataPropertyName = "按钮类型";
            this.按钮类型.HeaderText = "按钮类型";
            this.按钮类型.Name = "按钮类型";
            this.按钮类型.Visible = false;
            // 
            // 按钮
            // 
            this.按钮.DataPropertyName = "按钮";
            this.按钮.HeaderText = "按钮";
            this.按钮.Name = "按钮";
            this.按钮.Width = 16;
            // 
            // 源视频类型
            // 
            this.源视频类型.DataPropertyName = "源视频类型";
            this.源视频类型.HeaderText = "源视频类型";
            this.源视频类型.Name = "源视频类型";
            this.源视频类型.Visible = false;
            // 
            // 源视频
            // 
            this.源视频.DataPropertyName = "源视频";
            this.源视频.HeaderText = "源视频";
            this.源视频.Name = "源视频";
            this.源视频.Width = 16;
            // 
            // 源视频列表
            // 
            this.源视频列表.DataPropertyName = "源视频列表";
            this.源视频列表.HeaderText = "源视频列表";
            this.源视频列表.Name = "源视频列表";
            this.源视频列表.Width = 16;
            // 
            // 文本
            // 
            this.文本.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.文本.DataPropertyName = "文本";
            this.文本.HeaderText = "文本";
            this.文本.Name = "文本";
            // 
            // 处理状态
            // 
            this.处理状态.DataPropertyName = "处理状态";
            this.处理状态.HeaderText = "处理状态";
            this.处理状态.Name = "处理状态";
            this.处理状态.Width = 60;
            // 
            // 源视频路径
            // 
            this.源视频路径.DataPropertyName = "源视频路径";
            this.源视频路径.HeaderText = "源视频路径";
            this.源视频路径.Name = "源视频路径";
            this.源视频路径.Visible = false;
            // 
            // 源视频路径保存
            // 
            this.源视频路径保存.DataPropertyName = "源视频路径保存";
            this.源视频路径保存.HeaderText = "源视频路径保存";
            this.源视频路径保存.Name = "源视频路径保存";
            this.源视频路径保存.Visible = false;
            // 
            // 源音频路径
            // 
            this.源音频路径.DataPropertyName = "源音频路径";
            this.源音频路径.HeaderText = "源音频路径";
            this.源音频路径.Name = "源音频路径";
            this.源音频路径.Visible = false;
            // 
            // prolab
            // 
            this.prolab.AutoSize = true;
            this.prolab.ForeColor = System.Drawing.Color.Black;
            this.prolab.Location = new System.Drawing.Point(118, 68);
            this.prolab.Name = "prolab";
            this.prolab.Size = new System.Drawing.Size(59, 12);
            this.prolab.TabIndex = 9;
            this.prolab.Text = "视频进度:";
            // 
            // proval
            // 
            this.proval.AutoSize = true;
            this.proval.ForeColor = System.Drawing.Color.Black;
            this.proval.Location = new System.Drawing.Point(175, 69);
            this.proval.Name = "proval";
            this.proval.Size = new System.Drawing.Size(17, 12);
            this.proval.TabIndex = 10;
            this.proval.Text = "--";
            // 
            // videosval
            // 
            this.videosval.AutoSize = true;
            this.videosval.ForeColor = System.Drawing.Color.Black;
            this.videosval.Location = new System.Drawing.Point(56, 69);
            this.videosval.Name = "videosval";
            this.videosval.Size = new System.Drawing.Size(17, 12);
            this.videosval.TabIndex = 12;
            this.videosval.Text = "--";
            // 
            // videoslab
            // 
            this.videoslab.AutoSize = true;
            this.videoslab.ForeColor = System.Drawing.Color.Black;
            this.videoslab.Location = new System.Drawing.Point(11, 68);
            this.videoslab.Name = "videoslab";
            this.videoslab.Size = new System.Drawing.Size(47, 12);
            this.videoslab.TabIndex = 11;
            this.videoslab.Text = "视频集:";
            // 
            // expandbtn
            // 
            this.expandbtn.ForeColor = System.Drawing.Color.Black;
            this.expandbtn.Location = new System.Drawing.Point(12, 85);
            this.expandbtn.Name = "expandbtn";
            this.expandbtn.Size = new System.Drawing.Size(62, 23);
            this.expandbtn.TabIndex = 13;
            this.expandbtn.Text = "全部展开";
            this.expandbtn.UseVisualStyleBackColor = true;
            this.expandbtn.Click += new System.EventHandler(this.expandbtn_Click);
            // 
            // collapsebtn
            // 
            this.collapsebtn.ForeColor = System.Drawing.Color.Black;
            this.collapsebtn.Location = new System.Drawing.Point(77, 85);
            this.collapsebtn.Name = "collapsebtn";
            this.collapsebtn.Size = new System.Drawing.Size(62, 23);
            this.collapsebtn.TabIndex = 14;
            this.collapsebtn.Text = "全部折叠";
            this.collapsebtn.UseVisualStyleBackColor = true;
            this.collapsebtn.Click += new System.EventHandler(this.collapsebtn_Click);
            // 
            // openpathlab
            // 
            this.openpathlab.AutoSize = true;
            this.openpathlab.ForeColor = System.Drawing.Color.Black;
            this.openpathlab.Location = new System.Drawing.Point(11, 9);
            this.openpathlab.Name = "openpathlab";
            this.openpathlab.Size = new System.Drawing.Size(83, 12);
            this.openpathlab.TabIndex = 16;
            this.openpathlab.Text = "源视频根路径:";
            // 
            // savepathlab
            // 
            this.savepathlab.AutoSize = true;
            this.savepathlab.ForeColor = System.Drawing.Color.Black;
            this.savepathlab.Location = new System.Drawing.Point(11, 36);
            this.savepathlab.Name = "savepathlab";
            this.savepathlab.Size = new System.Drawing.Size(83, 12);
            this.savepathlab.TabIndex = 17;
            this.savepathlab.Text = "视频保存路径:";
            // 
            // logocb
            // 
            this.logocb.AutoSize = true;
            this.logocb.Location = new System.Drawing.Point(424, 68);
            this.logocb.Name = "logocb";
            this.logocb.Size = new System.Drawing.Size(72, 16);
            this.logocb.TabIndex = 18;
            this.logocb.Text = "Logo下载";
            this.logocb.UseVisualStyleBackColor = true;
            // 
            // videocb
            // 
            this.videocb.AutoSize = true;
            this.videocb.Location = new System.Drawing.Point(502, 68);
            this.videocb.Name = "videocb";
            this.videocb.Size = new System.Drawing.Size(72, 16);
            this.videocb.TabIndex = 19;
            this.videocb.Text = "视频处理";
            this.videocb.UseVisualStyleBackColor = true;
            // 
            // filecollapsebtn
            // 
            this.filecollapsebtn.ForeColor = System.Drawing.Color.Black;
            this.filecollapsebtn.Location = new System.Drawing.Point(210, 85);
            this.filecollapsebtn.Name = "filecollapsebtn";
            this.filecollapsebtn.Size = new System.Drawing.Size(62, 23);
            this.filecollapsebtn.TabIndex = 21;
            this.filecollapsebtn.Text = "文件折叠";
            this.filecollapsebtn.UseVisualStyleBackColor = true;
            this.filecollapsebtn.Click += new System.EventHandler(this.filecollapsebtn_Click);
            // 
            // fileexpandbtn
            // 
            this.fileexpandbtn.ForeColor = System.Drawing.Color.Black;
            this.fileexpandbtn.Location = new System.Drawing.Point(145, 85);
            this.fileexpandbtn.Name = "fileexpandbtn";
            this.fileexpandbtn.Size = new System.Drawing.Size(62, 23);
            this.fileexpandbtn.TabIndex = 20;
            this.fileexpandbtn.Text = "文件展开";
            this.fileexpandbtn.UseVisualStyleBackColor = true;
            this.fileexpandbtn.Click += new System.EventHandler(this.fileexpandbtn_Click);
            // 
            // openpathbtn
            // 
            this.openpathbtn.Location = new System.Drawing.Point(627, 4);
            this.openpathbtn.Name = "openpathbtn";
            this.openpathbtn.Size = new System.Drawing.Size(75, 23);
            this.openpathbtn.TabIndex = 22;
            this.openpathbtn.Tag = "12";
            this.openpathbtn.Text = "打开目录";
            this.openpathbtn.UseVisualStyleBackColor = true;
            this.openpathbtn.Click += new System.EventHandler(this.openpathbtn_Click);
            // 
            // opensavepathbtn
            // 
            this.opensavepathbtn.Location = new System.Drawing.Point(627, 31);
            this.opensavepathbtn.Name = "opensavepathbtn";
            this.opensavepathbtn.Size = new System.Drawing.Size(75, 23);
            this.opensavepathbtn.TabIndex = 23;
            this.opensavepathbtn.Tag = "12";
            this.opensavepathbtn.Text = "打开目录";
            this.opensavepathbtn.UseVisualStyleBackColor = true;
            this.opensavepathbtn.Click += new System.EventHandler(this.opensavepathbtn_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(748, 515);
            this.Controls.Add(this.opensavepathbtn);
            this.Controls.Add(this.openpathbtn);
            this.Controls.Add(this.filecollapsebtn);
            this.Controls.Add(this.fileexpandbtn);
            this.Controls.Add(this.videocb);
            this.Controls.Add(this.logocb);
            this.Controls.Add(this.savepathlab);
            this.Controls.Add(this.openpathlab);
            this.Controls.Add(this.collapsebtn);
            this.Controls.Add(this.expandbtn);
            this.Controls.Add(this.videosval);
            this.Controls.Add(this.videoslab);
            this.Controls.Add(this.proval);
            this.Controls.Add(this.prolab);
            this.Controls.Add(this.videogv);
            this.Controls.Add(this.loadbtn);
            this.Controls.Add(this.selectsavepathbtn);
            this.Controls.Add(this.savepathtb);
            this.Controls.Add(this.selectpathbtn);
            this.Controls.Add(this.openpathtb);
            this.Controls.Add(this.startbtn);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "哔哩哔哩视频重命名";
            ((System.ComponentModel.ISupportInitialize)(this.videogv)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        #region 释放资源
        /// <summary>
        /// Releases the designer container when it exists, then the form's own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region 打开目录
        /// <summary>
        /// 打开目录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void selectpathbtn_Click(object sender, EventArgs e)
        {
            try
            {
                // Every open resets the dialog to the desktop root with a fixed drive preselected,
                // so it does not remember the previous pick.
                this.openpathfbd.RootFolder = Environment.SpecialFolder.Desktop;
                this.openpathfbd.SelectedPath = "c:\\";
                this.openpathfbd.ShowNewFolderButton = false;
                this.openpathfbd.Description = "请选择源视频根目录";
                // openpathtb is read-only, so this dialog is the only way the source root changes;
                // Cancel keeps the old text.
                if (this.openpathfbd.ShowDialog() == DialogResult.OK)
                {
                    this.openpathtb.Text = this.openpathfbd.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                // Errors are shown by message only and leave the text box unchanged.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 打开目录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void openpathbtn_Click(object sender, EventArgs e)
        {
            try
            {
                // Reads the text box, so the designer default can be opened before any dialog has
                // been used.
                string path = openpathtb.Text.Trim();
                if (string.IsNullOrWhiteSpace(path))
                {
                    MessageBox.Show("请选择源视频根路径"); return;
                }
                // Starts Explorer with the folder as its argument; disposing the Process object
                // only releases the handle and leaves the window open.
                Process p = new Process();
                p.StartInfo.FileName = "explorer";
                p.StartInfo.Arguments = path;
                p.Start();
                p.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 保存目录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void selectsavepathbtn_Click(object sender, EventArgs e)
        {
            try
            {
                this.savepathfbd.RootFolder = Environment.SpecialFolder.Desktop;
                this.savepathfbd.SelectedPath = "c:\\";
                // Unlike the source dialog, this one offers a new-folder button, since output
                // folders are created under this root.
                this.savepathfbd.ShowNewFolderButton = true;
                this.savepathfbd.Description = "请选择保存根目录";
                if (this.savepathfbd.ShowDialog() == DialogResult.OK)
                {
                    this.savepathtb.Text = this.savepathfbd.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 打开目录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void opensavepathbtn_Click(object sender, EventArgs e)
        {
            try
            {
                string path = savepathtb.Text.Trim();
                if (string.IsNullOrWhiteSpace(path))
                {
                    MessageBox.Show("请选择视频保存路径"); return;
                }
                Process p = new Process();
                p.StartInfo.FileName = "explorer";
                p.StartInfo.Arguments = path;
                p.Start();
                p.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        #endregion

        #region 展开全部
        /// <summary>
        /// 按钮展开
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void expandbtn_Click(object sender, EventArgs e)
        {
            try
            {
                // Puts every title into the expand state (button type expand plus expand_img) and
                // shows every item and file row, matching what a title click does when it expands.
                for (int i = 0; i < videodt.Rows.Count; i++)
                {
                    if (videodt.Rows[i]["类型"].ToString() == "title")
                    {
                        videodt.Rows[i]["按钮类型"] = "expand";
                        videodt.Rows[i]["按钮"] = expand_img;
                    }
                    else if (videodt.Rows[i]["类型"].ToString() == "item" || videodt.Rows[i]["类型"].ToString() == "file")
                    {
                        videodt.Rows[i]["显示"] = true;
                    }
                }
                // videodt changed in place, so the grid needs a fresh snapshot to show it.
                this.videogv.DataSource = this.GetDataView();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 按钮折叠
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void collapsebtn_Click(object sender, EventArgs e)
        {
            try
            {
                // Mirror of expandbtn_Click: titles switch to collapse with collapse_img and every
                // child row is hidden, so only title rows remain in the grid.
                for (int i = 0; i < videodt.Rows.Count; i++)
                {
                    if (videodt.Rows[i]["类型"].ToString() == "title")
                    {
                        videodt.Rows[i]["按钮类型"] = "collapse";
                        videodt.Rows[i]["按钮"] = collapse_img;
                    }
                    else if (videodt.Rows[i]["类型"].ToString() == "item" || videodt.Rows[i]["类型"].ToString() == "file")
                    {
                        videodt.Rows[i]["显示"] = false;
                    }
                }
                this.videogv.DataSource = this.GetDataView();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 列表展开
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void fileexpandbtn_Click(object sender, EventArgs e)
        {
            try
            {
                // Touches only file rows and leaves item rows and titles' button states as they
                // are, so it shows files even under a title whose button reads collapse.
                for (int i = 0; i < videodt.Rows.Count; i++)
                {
                    if (videodt.Rows[i]["类型"].ToString() == "file")
                    {
                        videodt.Rows[i]["显示"] = true;
                    }
                }
                this.videogv.DataSource = this.GetDataView();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 列表折叠
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void filecollapsebtn_Click(object sender, EventArgs e)
        {
            try
            {
                for (int i = 0; i < videodt.Rows.Count; i++)
                {
                    // Hides every file row while leaving item rows and title buttons untouched.
                    if (videodt.Rows[i]["类型"].ToString() == "file")
                    {
                        videodt.Rows[i]["显示"] = false;
                    }
                }
                this.videogv.DataSource = this.GetDataView();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        #endregion

        #region 加载视频
        /// <summary>
        /// 加载目录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void loadbtn_Click(object sender, EventArgs e)
        {
            try
            {
                // Clear drops the rows but keeps the columns, and index restarts at 0. Each
                // Rows.Add below is followed by index++, so 索引 always equals a row's position in
                // videodt.
                videodt.Clear();
                int index = 0;
                string openpath = this.openpathtb.Text.Trim();
                if (string.IsNullOrWhiteSpace(openpath))
                {
                    // Both roots must be non-blank before anything is scanned; at this point
                    // videodt is already empty.
                    MessageBox.Show("源视频根路径"); return;
                }
                string savepath = this.savepathtb.Text.Trim();
                if (string.IsNullOrWhiteSpace(savepath))
                {
                    MessageBox.Show("视频保存路径"); return;
                }
                //目录遍历 0
                string[] directorys = Directory.GetDirectories(openpath);
                // Each direct subfolder of the source root becomes one title row; GetDirectories
                // returns full paths.
                for (int directoryindex = 0; directoryindex < directorys.Length; directoryindex++)
                {
                    //目录添加 0
                    DataRow trdr = videodt.NewRow();
                    trdr["索引"] = index;
                    trdr["类型"] = "title";
                    trdr["显示"] = true;
                    trdr["按钮类型"] = "expand";
                    trdr["按钮"] = expand_img;
                    // Strips the root and its separator from the folder path and prefixes a
                    // two-digit number. For a root R:\in and folder R:\in\4567 at position 0, the
                    // text is (00)_4567. The number is directoryindex, so it counts folders rather
                    // than rows.
                    trdr["文本"] = "(" + directoryindex.ToString().PadLeft(2, '0') + ")_" + directorys[directoryindex].Substring(openpath.Length + 1, directorys[directoryindex].Length - openpath.Length - 1);
                    trdr["源视频类型"] = "";
                    trdr["源视频"] = empty_img;
                    trdr["源视频列表"] = empty_img;
                    trdr["处理状态"] = "";
                    trdr["源视频路径"] = "";
                    trdr["源视频路径保存"] = "";
                    trdr["源音频路径"] = "";
                    videodt.Rows.Add(trdr);
                    //目录++ 0
                    index++;
                    // Each subfolder of a collection is an episode folder read through its
                    // entry.json. A missing or unparsable file throws into the outer catch, which
                    // ends the load with the rows added so far in videodt but not yet bound to the
                    // grid.
                    string[] directorysc = Directory.GetDirectories(directorys[directoryindex]);
                    for (int directorycindex = 0; directorycindex < directorysc.Length; directorycindex++)
                    {
                        //查找Json 0
                        string partname = "";
                        string jsonpath = Path.Combine(directorysc[directorycindex], "entry.json");
                        // Only the fields declared on VideoJson are read; the rest of the JSON is
                        // ignored.
                        VideoJson model = JsonConvert.DeserializeObject<VideoJson>(File.ReadAllText(jsonpath, System.Text.Encoding.UTF8));
                        //分集标题
                        if (model.page_data != null)
                        {
                            // page_data.part names the episode when present, and ep.index_title
                            // names it otherwise. All names pass through ValidPath because they
                            // end up as file and folder names.
                            partname = ValidPath(model.page_data.part);
                        }
                        else
                        {
                            partname = ValidPath(model.ep.index_title);
                        }
                        model.title = ValidPath(model.title);
                        // Only the first episode folder appends the collection title and sets the
                        // cover URL and path. A collection with no episode folders keeps its
                        // (nn)_folder text and no Logo values.
                        if (directorycindex == 0)
                        {
                            trdr["文本"] = trdr["文本"] + "___" + model.title;
                            trdr["Logo地址"] = model.cover;
                            // With title text (00)_4567___Show, the cover goes to <save
                            // root>\(00)_4567___Show\(00)_4567___Show.jpg. The item MP4s later
                            // land in that same folder.
                            trdr["Logo路径"] = Path.Combine(savepath, trdr["文本"].ToString(), trdr["文本"] + ".jpg");
                        }
                        // Media files sit one level below the episode folder, in subfolders
                        // scanned in GetDirectories order.
                        string[] csubdirectorysc = Directory.GetDirectories(directorysc[directorycindex]);
                        bool isfirstsub = true;
                        int filecount = 0;
                        for (int subdirectorycindex = 0; subdirectorycindex < csubdirectorysc.Length; subdirectorycindex++)
                        {
                            string[] csubdirectoryscfiles = null;
                            // media_type 2 means a separate video/audio pair, and only video.m4s
                            // is matched to decide that the subfolder has media.
                            if (model.media_type == 2)
                            {
                                csubdirectoryscfiles = Directory.GetFiles(csubdirectorysc[subdirectorycindex]).Where(a => a.ToLower().EndsWith("video.m4s")).ToArray();
                            }
                            else if (model.media_type == 1)
                            {
                                // media_type 1 means numbered .blv segments. Sorting on the parsed
                                // number orders 0, 1, 2, 10 instead of the string order 0, 1, 10,
                                // 2. A segment whose name is not an integer makes int.Parse throw,
                                // which ends the load.
                                List<VideoClass> sortfilelist = new List<VideoClass>();
                                List<string> filelist = Directory.GetFiles(csubdirectorysc[subdirectorycindex]).Where(a => a.ToLower().EndsWith(".blv")).ToList();
                                foreach (string item in filelist)
                                {
                                    sortfilelist.Add(new VideoClass()
                                    {
                                        index = int.Parse(Path.GetFileNameWithoutExtension(item)),
                                        path = item
                                    });
                                }
                                csubdirectoryscfiles = sortfilelist.OrderBy(a => a.index).Select(a => a.path).ToArray();
                            }
                            // Subfolders without matching files add no rows, and the loop moves on
                            // to the next subfolder.
                            if (csubdirectoryscfiles.Length > 0)
                            {
                                for (int filec = 0; filec < csubdirectoryscfiles.Length; filec++)
                                {
                                    if (model.media_type == 2)
                                    {
                                        //判断Dash
                                        string mp4 = Path.Combine(csubdirectorysc[subdirectorycindex], "video.m4s");
                                        // Both paths are built from fixed names rather than from
                                        // the matched file, so every row of this subfolder points
                                        // at the same video.m4s and audio.m4s.
                                        string amp4 = Path.Combine(csubdirectorysc[subdirectorycindex], "audio.m4s");
                                        //子集内第几集
                                        filecount = filecount + 1;
                                        //目录 1
                                        if (isfirstsub)
                                        {
                                            // isfirstsub lets each episode folder add its item row
                                            // once, just before its first file row, so an item's
                                            // file rows always follow it directly; startbtn's
                                            // segment list depends on that order.
                                            isfirstsub = false;
                                            //目录添加 1
                                            DataRow drdr = videodt.NewRow();
                                            drdr["索引"] = index;
                                            drdr["类型"] = "item";
                                            drdr["显示"] = true;
                                            drdr["按钮类型"] = "nullempty";
                                            drdr["按钮"] = empty_img;
                                            // The number is the episode folder's 1-based position
                                            // padded to three digits: the second folder with part
                                            // Intro gives (002)_Intro.
                                            drdr["文本"] = "(" + (directorycindex + 1).ToString().PadLeft(3, '0') + ")_" + partname;
                                            drdr["源视频类型"] = "mp4";
                                            drdr["源视频"] = mp4_img;
                                            drdr["源视频列表"] = empty_img;
                                            drdr["处理状态"] = "预备";
                                            drdr["源视频路径"] = mp4;
                                            // The output goes into the collection's folder under
                                            // the save root, for example <save
                                            // root>\(00)_4567___Show\(002)_Intro.mp4.
                                            drdr["源视频路径保存"] = Path.Combine(savepath, trdr["文本"].ToString(), drdr["文本"] + ".mp4");
                                            drdr["源音频路径"] = amp4;
                                            videodt.Rows.Add(drdr);
                                            //目录++ 1
                                            index++;
                                        }
                                        //子目录 2
                                        DataRow sdrdr = videodt.NewRow();
                                        // File rows list one source file under their item. They
                                        // have no save path or status, and processing acts on them
                                        // only as the source of the blv segment list.
                                        sdrdr["索引"] = index;
                                        sdrdr["类型"] = "file";
                                        sdrdr["显示"] = true;
                                        sdrdr["按钮类型"] = "nullempty";
                                        sdrdr["按钮"] = empty_img;
                                        sdrdr["文本"] = Path.GetFileName(csubdirectoryscfiles[filec]);
                                        sdrdr["源视频类型"] = "mp4";
                                        sdrdr["源视频"] = empty_img;
                                        sdrdr["源视频列表"] = file_img;
                                        sdrdr["处理状态"] = "";
                                        sdrdr["源视频路径"] = mp4;
                                        sdrdr["源视频路径保存"] = "";
                                        sdrdr["源音频路径"] = amp4;
                                        videodt.Rows.Add(sdrdr);
                                        //目录++ 2
                                        index++;
                                    }
                                    else if (model.media_type == 1)
                                    {
                                        //子集内第几集
                                        filecount = filecount + 1;
                                        //目录 1
                                        if (isfirstsub)
                                        {
                                            isfirstsub = false;
                                            //目录添加 1
                                            DataRow drdr = videodt.NewRow();
                                            drdr["索引"] = index;
                                            drdr["类型"] = "item";
                                            drdr["显示"] = true;
                                            drdr["按钮类型"] = "nullempty";
                                            drdr["按钮"] = empty_img;
                                            drdr["文本"] = "(" + (directorycindex + 1).ToString().PadLeft(3, '0') + ")_" + partname;
                                            drdr["源视频类型"] = "blv";
                                            drdr["源视频"] = flv_img;
                                            drdr["源视频列表"] = empty_img;
                                            drdr["处理状态"] = "预备";
                                            // For segmented video the item points at the first
                                            // segment in numeric order; startbtn uses that file's
                                            // directory to find all the segments again.
                                            drdr["源视频路径"] = csubdirectoryscfiles[filec];
                                            // Segments are joined into an .mp4 name as well, so
                                            // every item's output is an MP4 file.
                                            drdr["源视频路径保存"] = Path.Combine(savepath, trdr["文本"].ToString(), drdr["文本"] + ".mp4");
                                            drdr["源音频路径"] = "";
                                            videodt.Rows.Add(drdr);
                                            //目录++ 1
                                            index++;
                                        }
                                        //子目录 2
                                        DataRow sdrdr = videodt.NewRow();
                                        sdrdr["索引"] = index;
                                        sdrdr["类型"] = "file";
                                        sdrdr["显示"] = true;
                                        sdrdr["按钮类型"] = "nullempty";
                                        sdrdr["按钮"] = empty_img;
                                        // File rows show the bare file name, such as 3.blv, under
                                        // the item.
                                        sdrdr["文本"] = Path.GetFileName(csubdirectoryscfiles[filec]);
                                        sdrdr["源视频类型"] = "blv";
                                        sdrdr["源视频"] = empty_img;
                                        sdrdr["源视频列表"] = file_img;
                                        sdrdr["处理状态"] = "";
                                        sdrdr["源视频路径"] = csubdirectoryscfiles[filec];
                                        sdrdr["源视频路径保存"] = "";
                                        sdrdr["源音频路径"] = "";
                                        videodt.Rows.Add(sdrdr);
                                        //目录++ 2
                                        index++;
                                    }
                                }
                                // Once one media subfolder has yielded files, the episode's
                                // remaining subfolders are ignored.
                                break;
                            }
                        }
                    }
                }
                // Resets the collection counter to 0/number of top-level folders.
                this.videosval.Text = string.Format("0/{0}", directorys.Length.ToString());
                // Counts item rows, the units that startbtn processes and GetProgress reports.
                this.proval.Text = string.Format("0/{0}", videodt.Select(" 类型='item' ").Count());
                // First binding after a load; every row starts with 显示 true, so the whole tree is
                // shown expanded.
                this.videogv.DataSource = this.GetDataView();

            }
            catch (Exception ex)
            {
                // Shows the stack trace rather than the message.
                MessageBox.Show(ex.StackTrace);
            }
        }
        #endregion

        #region 开始处理
        /// <summary>
        /// Checks the checkboxes, locks the path, checkbox, load and start controls, and runs
        /// Handle on a background thread. The worker unlocks them again through Invoke when it
        /// finishes.
        /// </summary>
        private void startbtn_Click(object sender, EventArgs e)
        {
            try
            {
                // With neither job checked, nothing is locked and the method returns at once.
                if (!this.logocb.Checked && !this.videocb.Checked)
                {
                    MessageBox.Show("请选择要处理操作");
                    return;
                }
                // With load disabled, videodt cannot be cleared and rebuilt while the worker walks
                // it. The expand/collapse buttons stay enabled and only change display columns.
                this.selectpathbtn.Enabled = false;
                this.selectsavepathbtn.Enabled = false;
                this.logocb.Enabled = false;
                this.videocb.Enabled = false;
                this.loadbtn.Enabled = false;
                this.startbtn.Enabled = false;
                // Takes the checkbox states as arguments; they are read on the UI thread when
                // BeginInvoke is called, so the worker never touches the checkboxes.
                Action<bool, bool> Handle = delegate(bool islogo, bool isvideo)
                {
                    // Total for the collection counter, counted once before the walk.
                    int titlecount = videodt.Select(" 类型='title' ").Count();
                    int titleindex = 0;//目录序号
                    // Walks every row in order, so each title is handled before its items; file
                    // rows match neither branch and are skipped.
                    for (int i = 0; i < videodt.Rows.Count; i++)
                    {
                        if (this.videodt.Rows[i]["类型"].ToString() == "title")
                        {
                            // Counts titles even when logos are off, so the counter still advances
                            // through the collections.
                            titleindex++;
                            //显示当前进度
                            this.Invoke(new MethodInvoker(delegate
                            {
                                this.videosval.Text = string.Format("{0}/{1}", titleindex, titlecount);
                            }));
                            if (!islogo)
                            {
                                continue;
                            }
                            // Up to three attempts per cover. A timeout on attempt 1 or 2 retries,
                            // and a third timeout or any other error gives up on this cover
                            // without marking anything and moves on.
                            int retrycount = 0;//重试次数
                            System.Net.HttpWebResponse response = null;
                            Image bitmap = null;
                            while (true)
                            {
                                try
                                {
                                    retrycount = retrycount + 1;
                                    //下载Logo
                                    string picpath = Path.GetDirectoryName(this.videodt.Rows[i]["Logo路径"].ToString());
                                    if (!Directory.Exists(picpath))
                                    {
                                        Directory.CreateDirectory(picpath);
                                    }
                                    // Plain GET of the cover URL from entry.json; the body is
                                    // decoded as an image and written to the .jpg path.
                                    System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(this.videodt.Rows[i]["Logo地址"].ToString());
                                    request.Method = "GET";
                                    response = (System.Net.HttpWebResponse)request.GetResponse();
                                    bitmap = Image.FromStream(response.GetResponseStream());
                                    //保存到文件
                                    bitmap.Save(this.videodt.Rows[i]["Logo路径"].ToString());
                                    response.Close();
                                    bitmap.Dispose();
                                }
                                catch (Exception ex1)
                                {
                                    // Only a WebException with Timeout status retries; the cast
                                    // yields null for other exceptions, so the check is false for
                                    // them.
                                    if ((ex1 as System.Net.WebException)?.Status == System.Net.WebExceptionStatus.Timeout && retrycount < 3)
                                    {
                                        continue;
                                    }
                                    // Releases whatever was opened before the failure; after a
                                    // successful attempt both were already released in the try.
                                    if (response != null)
                                    {
                                        response.Close();
                                    }
                                    if (bitmap != null)
                                    {
                                        bitmap.Dispose();
                                    }
                                }
                                // Reached after success or after a failure that is not retried,
                                // ending the attempt loop for this title.
                                break;
                            }
                        }
                        else if (this.videodt.Rows[i]["类型"].ToString() == "item")
                        {
                            // With video processing off, items keep their 预备 status.
                            if (!isvideo)
                            {
                                continue;
                            }

                            //ffmpeg 合并文件 1
                            Process ffmpegprocess = null;
                            // The shared psi field is rebuilt for each item, so nothing carries
                            // over from the previous row's arguments.
                            psi = new ProcessStartInfo(ffmpegpath);
                            psi.UseShellExecute = false;
                            psi.CreateNoWindow = true;//不创建黑色命令窗口
                            psi.WindowStyle = ProcessWindowStyle.Hidden;//设置命令行窗口为影藏状态
                            psi.RedirectStandardError = true;
                            // Both streams are redirected, which requires UseShellExecute false;
                            // only stderr is read below.
                            psi.RedirectStandardOutput = true;//是否重定向（程序之间的通讯）
                            psi.StandardOutputEncoding = System.Text.Encoding.UTF8;//输出流编码
                            psi.StandardErrorEncoding = System.Text.Encoding.UTF8;//错误流编码
                            if (this.videodt.Rows[i]["源视频类型"].ToString() == "mp4")
                            {
                                // Invoke blocks until the UI thread runs the delegate, so the
                                // captured i is still the current row, and 处理中 is shown before
                                // ffmpeg starts.
                                this.Invoke(new MethodInvoker(delegate
                                {
                                    this.videodt.Rows[i]["处理状态"] = "处理中";
                                    this.videogv.DataSource = this.GetDataView();
                                }));
                                try
                                {
                                    //创建保存目录
                                    string savefilepath = Path.GetDirectoryName(this.videodt.Rows[i]["源视频路径保存"].ToString());
                                    // The item's output folder is the collection folder; creating
                                    // it here covers runs with logo download off.
                                    if (!Directory.Exists(savefilepath))
                                    {
                                        Directory.CreateDirectory(savefilepath);
                                    }
                                    // Two inputs, video then audio, copied into one container
                                    // without re-encoding; -y overwrites an existing output, so
                                    // rerunning replaces earlier files.
                                    psi.Arguments = string.Format(" -i \"{0}\" -i \"{1}\" -vcodec copy -acodec copy -y \"{2}\" ", this.videodt.Rows[i]["源视频路径"].ToString(), this.videodt.Rows[i]["源音频路径"].ToString(), this.videodt.Rows[i]["源视频路径保存"].ToString());
                                    ffmpegprocess = Process.Start(psi);
                                    // stderr is drained before WaitForExit so the child cannot
                                    // stall on a full pipe; the text is kept for the failure
                                    // exception.
                                    string outPut = ffmpegprocess.StandardError.ReadToEnd();
                                    ffmpegprocess.WaitForExit();
                                    // A nonzero exit turns ffmpeg's stderr into an exception; the
                                    // catch below only marks the row 失败, and the text is not
                                    // shown.
                                    if (ffmpegprocess.ExitCode != 0)
                                    {
                                        throw new Exception(outPut);
                                    }
                                    this.Invoke(new MethodInvoker(delegate
                                    {
                                        this.videodt.Rows[i]["处理状态"] = "完成";
                                        // Progress counts both 完成 and 失败, so it reaches
                                        // total/total even when items fail.
                                        this.proval.Text = this.GetProgress();
                                        this.videogv.DataSource = this.GetDataView();
                                    }));
                                }
                                catch (Exception ex)
                                {
                                    this.Invoke(new MethodInvoker(delegate
                                    {
                                        // Any failure, from creating the folder to ffmpeg, ends
                                        // with this row at 失败 and the walk continuing with the
                                        // next row.
                                        this.videodt.Rows[i]["处理状态"] = "失败";
                                        this.proval.Text = this.GetProgress();
                                        this.videogv.DataSource = this.GetDataView();
                                    }));
                                }
                            }
                            else if (this.videodt.Rows[i]["源视频类型"].ToString() == "blv")
                            {
                                this.Invoke(new MethodInvoker(delegate
                                {
                                    this.videodt.Rows[i]["处理状态"] = "处理中";
                                    this.videogv.DataSource = this.GetDataView();
                                }));
                                try
                                {
                                    //创建保存目录
                                    string savefilepath = Path.GetDirectoryName(this.videodt.Rows[i]["源视频路径保存"].ToString());
                                    if (!Directory.Exists(savefilepath))
                                    {
                                        Directory.CreateDirectory(savefilepath);
                                    }
                                    List<VideoClass> sortfilelist = new List<VideoClass>();
                                    // Scans the segment folder again rather than reading the file
                                    // rows, only to count segments; the same numeric sort is
                                    // applied.
                                    List<string> filelist = Directory.GetFiles(Path.GetDirectoryName(this.videodt.Rows[i]["源视频路径"].ToString())).Where(a => a.ToLower().EndsWith(".blv")).ToList();
                                    foreach (string item in filelist)
                                    {
                                        sortfilelist.Add(new VideoClass()
                                        {
                                            index = int.Parse(Path.GetFileNameWithoutExtension(item)),
                                            path = item
                                        });
                                    }
                                    List<string> csubdirectoryscfiles = sortfilelist.OrderBy(a => a.index).Select(a => a.path).ToList();
                                    // A single segment is copied straight to the .mp4 name with
                                    // overwrite, without running ffmpeg.
                                    if (csubdirectoryscfiles.Count == 1)
                                    {
                                        System.IO.File.Copy(this.videodt.Rows[i]["源视频路径"].ToString(), this.videodt.Rows[i]["源视频路径保存"].ToString(), true);
                                    }
                                    else
                                    {
                                        System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(ffmpegpath);
                                        info.UseShellExecute = false;
                                        info.CreateNoWindow = true;//不创建黑色命令窗口
                                        info.WindowStyle = ProcessWindowStyle.Hidden;//设置命令行窗口为影藏状态
                                        info.RedirectStandardError = true;
                                        info.RedirectStandardOutput = true;//是否重定向（程序之间的通讯）
                                        info.StandardOutputEncoding = System.Text.Encoding.UTF8;//输出流编码
                                        info.StandardErrorEncoding = System.Text.Encoding.UTF8;//错误流编码
                                        System.Diagnostics.Process process = null;
                                        string outPut = "";
                                        //合并片段
                                        string fileitemstr = "  -f concat -safe 0 -i \"{0}\" -c copy -y \"{1}\"   ";
                                        // The list file is written next to the segments and
                                        // replaced on each run by FileMode.Create.
                                        string tmplist = Path.Combine(Path.GetDirectoryName(this.videodt.Rows[i]["源视频路径"].ToString()), "filelist.txt");
                                        FileStream fs = new FileStream(tmplist, FileMode.Create);
                                        // Gathers the 源视频路径 of the rows after this item up to the
                                        // next item or title, which are this item's file rows in
                                        // numeric segment order. For an item at row 5 with
                                        // segments 0 and 1, rows 6 and 7 are written.
                                        for (int filec = i + 1; filec < videodt.Rows.Count; filec++)
                                        {
                                            if (this.videodt.Rows[filec]["类型"].ToString() == "item" || this.videodt.Rows[filec]["类型"].ToString() == "title")
                                            {
                                                break;
                                            }
                                            // One concat-list line per segment;
                                            // Encoding.UTF8.GetBytes writes no byte-order mark, so
                                            // the file starts directly with the first line.
                                            byte[] bytes = Encoding.UTF8.GetBytes("file '" + this.videodt.Rows[filec]["源视频路径"].ToString() + "'\r\n");
                                            fs.Write(bytes, 0, bytes.Length);
                                        }
                                        //添加完成
                                        fs.Flush();
                                        fs.Close();
                                        {
                                            // The concat demuxer reads the list and copies streams
                                            // without re-encoding; -safe 0 lets the list hold
                                            // absolute paths.
                                            info.Arguments = string.Format(fileitemstr, tmplist, this.videodt.Rows[i]["源视频路径保存"].ToString());
                                            process = Process.Start(info);
                                            outPut = process.StandardError.ReadToEnd();
                                            process.WaitForExit();
                                            if (process.ExitCode != 0)
                                            {
                                                throw new Exception(outPut);
                                            }
                                        }
                                    }

                                    this.Invoke(new MethodInvoker(delegate
                                    {
                                        this.videodt.Rows[i]["处理状态"] = "完成";
                                        this.proval.Text = this.GetProgress();
                                        this.videogv.DataSource = this.GetDataView();
                                    }));
                                }
                                catch (Exception ex)
                                {
                                    this.Invoke(new MethodInvoker(delegate
                                    {
                                        this.videodt.Rows[i]["处理状态"] = "失败";
                                        this.proval.Text = this.GetProgress();
                                        this.videogv.DataSource = this.GetDataView();
                                    }));
                                }
                            }
                            // Only the mp4 branch sets ffmpegprocess, so for blv items this does
                            // nothing.
                            ffmpegprocess?.Dispose();
                        }
                    }
                    //所有的处理完成
                    this.Invoke(new MethodInvoker(delegate ()
                    {
                        // Runs once after the whole walk, including when every row was skipped.
                        this.selectpathbtn.Enabled = true;
                        this.selectsavepathbtn.Enabled = true;
                        this.logocb.Enabled = true;
                        this.videocb.Enabled = true;
                        this.loadbtn.Enabled = true;
                        this.startbtn.Enabled = true;
                    }));
                };
                // Delegate BeginInvoke runs Handle on a thread-pool thread; the callback gets the
                // delegate back as AsyncState and calls EndInvoke on it to finish the call.
                Handle.BeginInvoke(this.logocb.Checked, this.videocb.Checked, result =>
                {
                    ((Action<bool, bool>)result.AsyncState).EndInvoke(result);
                }, Handle);
            }
            catch (Exception ex)
            {
                // Only covers failures before the worker starts; errors inside Handle never reach
                // this catch.
                this.selectpathbtn.Enabled = true;
                this.selectsavepathbtn.Enabled = true;
                this.logocb.Enabled = true;
                this.videocb.Enabled = true;
                this.loadbtn.Enabled = true;
                this.startbtn.Enabled = true;
                MessageBox.Show(ex.StackTrace);
            }
        }
        #endregion
        #region 视频列表
        /// <summary>
        /// 视频列表按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void videogv_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            //目录折叠、目录展开
            if (e.ColumnIndex == this.按钮.Index && this.videogv.Rows[e.RowIndex].Cells[this.类型.Index].Value.ToString() == "title")
            {
                // The grid shows a filtered copy, so the row's hidden 索引 value, not e.RowIndex,
                // locates the row in videodt.
                int index = (int)this.videogv.Rows[e.RowIndex].Cells[this.索引.Index].Value;
                // The collapse state means children are hidden, so the click shows them and
                // switches the title to expand.
                if (this.videodt.Rows[index]["按钮类型"].ToString() == "collapse")
                {
                    this.videodt.Rows[index]["按钮"] = expand_img;
                    this.videodt.Rows[index]["按钮类型"] = "expand";
                    // The children of a title are the rows up to the next title; on the last title
                    // the loop runs to the end of the table.
                    for (int i = index + 1; i < this.videodt.Rows.Count; i++)
                    {
                        if (this.videodt.Rows[i]["类型"].ToString() == "title")
                        {
                            break;
                        }
                        this.videodt.Rows[i]["显示"] = true;
                    }

                }
                else if (this.videodt.Rows[index]["按钮类型"].ToString() == "expand")
                {
                    // The expand state means children are shown, so the click hides every row up
                    // to the next title.
                    this.videodt.Rows[index]["按钮"] = collapse_img;
                    this.videodt.Rows[index]["按钮类型"] = "collapse";
                    for (int i = index + 1; i < this.videodt.Rows.Count; i++)
                    {
                        if (this.videodt.Rows[i]["类型"].ToString() == "title")
                        {
                            break;
                        }
                        this.videodt.Rows[i]["显示"] = false;
                    }
                }
                // Rebinding rebuilds the grid from a new snapshot, picking up the changed 显示
                // values and button images.
                this.videogv.DataSource = this.GetDataView();
            }
        }

        /// <summary>
        /// 视频列表颜色定义
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void videogv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Reads the row's 索引 to find its source row in videodt, since grid positions shift
            // whenever rows are hidden.
            int index = (int)this.videogv.Rows[e.RowIndex].Cells[this.索引.Index].Value;
            // Load assigns 索引 from 0 upward, so this passes for every bound row.
            if (index > -1)
            {
                if (this.videodt.Rows[index]["类型"].ToString() == "title")
                {
                    // Title rows use one style for both normal and selected state.
                    e.CellStyle = this.TitleCellStyle;
                    e.CellStyle.SelectionBackColor = this.TitleBackColor;
                    e.CellStyle.SelectionForeColor = this.TitleForeColor;
                }
                else if (this.videodt.Rows[index]["类型"].ToString() == "item")
                {
                    e.CellStyle = this.ItemCellStyle;
                    e.CellStyle.SelectionBackColor = this.ItemSelectBackColor;

                    // Only the status cell of an item row is colored by its value; every other
                    // cell of an item row is reset to ItemForeColor.
                    if (this.videogv.Columns[e.ColumnIndex].DataPropertyName == "处理状态")
                    {
                        if (e.Value.ToString() == "处理中")
                            e.CellStyle.ForeColor = this.ItemConvertForeColor;
                        else if (e.Value.ToString() == "完成")
                            e.CellStyle.ForeColor = this.ItemSuccessForeColor;
                        else if (e.Value.ToString() == "失败")
                            e.CellStyle.ForeColor = this.ItemErrorForeColor;
                        else
                            e.CellStyle.ForeColor = this.ItemForeColor;
                    }
                    else
                    {
                        e.CellStyle.ForeColor = this.ItemForeColor;
                    }
                    // Selected item rows show every cell in the plain item color, status cells
                    // included.
                    e.CellStyle.SelectionForeColor = this.ItemForeColor;
                }
                else if (this.videodt.Rows[index]["类型"].ToString() == "file")
                {
                    // File rows reuse the item style and selection background but set no fore
                    // color of their own.
                    e.CellStyle = this.ItemCellStyle;
                    e.CellStyle.SelectionBackColor = this.ItemSelectBackColor;
                }
            }
        }
        #endregion

        #region util
        /// <summary>
        /// Applies the 显示 filter to videodt's default view and copies the visible rows into a new
        /// DataTable. Grid edits therefore never reach videodt, and every change to videodt needs
        /// another call before it shows.
        /// </summary>
        private DataTable GetDataView()
        {
            DataView dvVido = this.videodt.DefaultView;
            dvVido.RowFilter = " 显示=true ";
            return dvVido.ToTable();
        }

        /// <summary>
        /// Counts finished items, 完成 or 失败, over all item rows: 3 done and 1 failed out of 10 gives
        /// 4/10.
        /// </summary>
        private string GetProgress()
        {
            return string.Format("{0}/{1}", this.videodt.Select(" 处理状态='完成' or 处理状态='失败' ").Count(), this.videodt.Select(" 类型='item' ").Count());
        }

        /// <summary>
        /// Removes every character that is invalid in file names or paths. For example a/b:c
        /// becomes abc, and a name made only of such characters becomes empty.
        /// </summary>
        private string ValidPath(string path)
        {
            // The two sets overlap; a repeated character finds nothing left to replace the second
            // time.
            string invalidchars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            foreach (char invalidchar in invalidchars)
            {
                path = path.Replace(invalidchar.ToString(), "");
            }
            return path;
        }

        /// <summary>
        /// Shape of entry.json as read here. media_type 2 selects the video.m4s and audio.m4s pair
        /// and 1 selects numbered .blv segments; title and cover feed the title row.
        /// </summary>
        private class VideoJson
        {
            /// <summary>
            /// 视频结构
            /// </summary>
            public int media_type { get; set; }
            public string title { get; set; }
            public string cover { get; set; }


            /// <summary>
            /// page_data supplies the episode name when present, and ep is used otherwise.
            /// </summary>
            public VideoJsonPageData page_data { get; set; }
            public VideoJsonEp ep { get; set; }

        }
        private class VideoJsonPageData
        {
            public string part { get; set; }
        }
        private class VideoJsonEp
        {
            public string index_title { get; set; }
        }
        /// <summary>
        /// Pairs a segment's numeric file name with its path so segments sort numerically instead
        /// of as strings.
        /// </summary>
        public class VideoClass
        {
            /// <summary>
            /// 视频结构
            /// </summary>
            public int index;
            public string path;

        }
        public class ItemClass
        {
            public string tmpfile;
            public string arg;
        }
        #endregion
    }
}
