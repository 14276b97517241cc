namespace RALRENOR
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using TALDAREN.Com;

    public class FormUpdate : Form
    {
        public const int PAGESIZE = 1024;
        public const int STARTPAGE = 12;
        private IContainer components = null;
        private System.Windows.Forms.Label label1;
        private static usbWriter _taldaren51sim = new usbWriter(0x1209, 0x1200);
        private static usbWriter _cmsbootsim = new usbWriter(0x1209, 0x1100);
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label lbHardwareID;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lbHardwareStatus;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label lbFile51Ver;
        private static readonly uint POLYNOMIAL = 0x04c11db7;

        public FormUpdate()
        {
            this.InitializeComponent();
        }

        private bool EraseCodePage(byte page)
        {
            byte[] buffer = new byte[0x40];
            byte[] inFrame = new byte[0x40];
            buffer[1] = 10;
            buffer[2] = page;
            buffer[0] = 3;
            _cmsbootsim.WRITE_Frame(buffer);
            if (_cmsbootsim.Read_Frame(ref inFrame) != 0)
            {
                return false;
            }
            if ((inFrame[1] != 0) || (inFrame[2] != 2))
            {
                return false;
            }
            return true;
        }

        private bool WriteCodePage(byte[] buffer, byte page)
        {
            byte[] frame = new byte[0x40];
            byte[] inFrame = new byte[0x40];
            if (!this.EraseCodePage(page) || !this.EraseCodePage(0))
            {
                return false;
            }
            for (int i = 0; buffer.Length > i; )
            {
                if ((buffer.Length - i) > 0x39)
                {
                    frame[0] = 0x3e;
                    frame[1] = 11;
                    frame[2] = (byte)i;
                    frame[3] = (byte)(i >> 8);
                    frame[4] = 0x39;
                    for (int j = 0; j < 0x39; j++)
                    {
                        frame[5 + j] = buffer[i + j];
                    }
                    i += 0x39;
                }
                else
                {
                    frame[0] = (byte)(5 + (buffer.Length - i));
                    frame[1] = 11;
                    frame[2] = (byte)i;
                    frame[3] = (byte)(i >> 8);
                    frame[4] = (byte)(buffer.Length - i);
                    for (int k = 0; k < (buffer.Length - i); k++)
                    {
                        frame[5 + k] = buffer[i + k];
                    }
                    i += buffer.Length - i;
                }
                _cmsbootsim.WRITE_Frame(frame);
                if (_cmsbootsim.Read_Frame(ref inFrame) != 0)
                {
                    return false;
                }
                if ((inFrame[1] != 0) || (inFrame[2] != 2))
                {
                    return false;
                }
            }
            frame[1] = 12;
            frame[2] = page;
            frame[0] = 3;
            _cmsbootsim.WRITE_Frame(frame);
            if (_cmsbootsim.Read_Frame(ref inFrame) != 0)
            {
                return false;
            }
            if ((inFrame[1] != 0) || (inFrame[2] != 2))
            {
                return false;
            }
            return true;
        }

        private bool WriteCodeUnlock(byte code)
        {
            byte[] frame = new byte[0x40];
            byte[] inFrame = new byte[0x40];
            frame[1] = 14;
            frame[2] = code;
            frame[0] = 3;
            _cmsbootsim.WRITE_Frame(frame);
            return (_cmsbootsim.Read_Frame(ref inFrame) == 0);
        }

        private void CalculateCRC(ref uint data, ref uint CRC)
        {
            uint mask = 0x80000000;
            for (int i = 0; i < 0x20; i++)
            {
                if ((CRC & 0x80000000) > 0)
                {
                    CRC = CRC << 1;
                    CRC ^= POLYNOMIAL;
                }
                else
                {
                    CRC = CRC << 1;
                }
                if ((data & mask) > 0)
                {
                    CRC ^= POLYNOMIAL;
                }
                mask = mask >> 1;
            }
        }

        public uint GetCRC32(byte[] code)
        {
            uint data = 0;
            int i = 0;
            uint CRC = uint.MaxValue;
            List<byte> list = new List<byte>(code);
            int padding = 4 - (list.Count % 4);
            if ((padding > 0) && (padding < 4))
            {
                for (i = 0; i < padding; i++)
                {
                    list.Add(0xff);
                }
            }
            for (i = 0; i < list.Count; i++)
            {
                if (((i * 4) + 3) >= list.Count)
                {
                    break;
                }
                data = (uint)((list[i * 4] + (list[(i * 4) + 1] << 8)) + (list[(i * 4) + 2] << 0x10)) + ((uint)(list[(i * 4) + 3] << 0x18));
                this.CalculateCRC(ref data, ref CRC);
            }
            return CRC;
        }

        private bool VerifyCode(byte[] code)
        {
            byte[] frame = new byte[0x40];
            byte[] inFrame = new byte[0x40];
            uint crc32 = this.GetCRC32(code);
            int length = code.Length;
            int padding = 4 - (code.Length % 4);
            if ((padding > 0) && (padding < 4))
            {
                for (int i = 0; i < padding; i++)
                {
                    length++;
                }
            }
            frame[1] = 13;
            frame[2] = 0;
            frame[3] = 0x30;
            frame[4] = 0;
            frame[5] = 8;
            frame[6] = (byte)length;
            frame[7] = (byte)(length >> 8);
            frame[8] = (byte)(length >> 0x10);
            frame[9] = (byte)(length >> 0x18);
            frame[10] = (byte)crc32;
            frame[11] = (byte)(crc32 >> 8);
            frame[12] = (byte)(crc32 >> 0x10);
            frame[13] = (byte)(crc32 >> 0x18);
            frame[0] = 14;
            _cmsbootsim.WRITE_Frame(frame);
            if (_cmsbootsim.Read_Frame(ref inFrame) != 0)
            {
                return false;
            }
            if ((inFrame[1] != 0) || (inFrame[2] != 2))
            {
                return false;
            }
            byte[] lengthAndCrc = new byte[8];
            for (int j = 0; j < 8; j++)
            {
                lengthAndCrc[j] = frame[6 + j];
            }
            if (this.WriteCodePage(lengthAndCrc, 0x3f))
            {
                return true;
            }
            return false;
        }

        private void Code_Update(byte[] code)
        {
            byte[] buffer = new byte[PAGESIZE];
            byte page = STARTPAGE;
            int srcIndex = 0;
            int pageCount = code.Length / PAGESIZE;
            if ((code.Length % PAGESIZE) > 0)
            {
                pageCount++;
            }
            uint pagesWritten = 0;
            byte[] frame = new byte[0x40];
            byte[] program = code;
            uint codelen = (uint)code.Length;
            uint crc32 = this.GetCRC32(program);
            int padding = 4 - (program.Length % 4);
            if ((padding > 0) && (padding < 4))
            {
                for (int i = 0; i < padding; i++)
                {
                    codelen++;
                }
            }
            this.WriteCodeUnlock(90);
            program[0x1c] = (byte)crc32;
            program[0x1d] = (byte)(crc32 >> 8);
            program[30] = (byte)(crc32 >> 0x10);
            program[0x1f] = (byte)(crc32 >> 0x18);
            program[0x20] = (byte)codelen;
            program[0x21] = (byte)(codelen >> 8);
            program[0x22] = (byte)(codelen >> 0x10);
            program[0x23] = (byte)(codelen >> 0x18);
            while (program.Length > srcIndex)
            {
                if ((program.Length - srcIndex) > PAGESIZE)
                {
                    Array.Resize<byte>(ref buffer, PAGESIZE);
                    Array.ConstrainedCopy(program, srcIndex, buffer, 0, PAGESIZE);
                    srcIndex += PAGESIZE;
                }
                else
                {
                    Array.Resize<byte>(ref buffer, program.Length - srcIndex);
                    Array.ConstrainedCopy(program, srcIndex, buffer, 0, program.Length - srcIndex);
                    srcIndex += program.Length - srcIndex;
                }
                if (!this.WriteCodePage(buffer, page++))
                {
                    MessageBox.Show("升级错误", "升级错误", MessageBoxButtons.OK);
                    return;
                }
                pagesWritten++;
                this.progressBar1.Value = (int)((pagesWritten * 100L) / pageCount);
                Application.DoEvents();
            }
            if (!this.VerifyCode(program))
            {
                MessageBox.Show("校验错误", "校验错误", MessageBoxButtons.OK);
            }
            else
            {
                this.WriteCodeUnlock(0xa5);
                frame[1] = 3;
                frame[2] = 0x5a;
                frame[3] = 0xa5;
                frame[0] = 4;
                _cmsbootsim.WRITE_Frame(frame);
                MessageBox.Show("升级完成", "升级完成", MessageBoxButtons.OK);
            }
        }

        private string GetVerFromCode(byte[] code, int startaddr)
        {
            int date = (code[startaddr + 1] * 0x100) + code[startaddr];
            uint day = ((uint)date) % 0x1f;
            uint months = ((uint)date) / 0x1f;
            uint month = months % 12;
            uint year = months / 12;
            string str = year.ToString("D2");
            str = str + (month + 1).ToString("D2");
            str = str + day.ToString("D2");
            return string.Format(" V{0}.{1}-{2}", code[startaddr + 3].ToString(), code[startaddr + 2].ToString("D2"), str);
        }

        private void FormUpdate_Load(object sender, EventArgs e)
        {
            this.lbHardwareID.Text = "未连接";
            this.lbHardwareStatus.Text = "未连接";
            this.lbFile51Ver.Text = this.GetVerFromCode(Resource.Program, 0x800);
            _cmsbootsim.findTargetDevice();
            _taldaren51sim.findTargetDevice();
        }

        public static void Delay(int milliSecond)
        {
            int tickCount = Environment.TickCount;
            while (Math.Abs(Environment.TickCount - tickCount) < milliSecond)
            {
                Application.DoEvents();
            }
        }

        private void Update_Click(object sender, EventArgs e)
        {
            byte[] buffer = new byte[0x40];
            int i = 0;
            this.button2.Enabled = false;
            if (_taldaren51sim.isDeviceAttached)
            {
                buffer[1] = 3;
                buffer[2] = 90;
                buffer[0] = 3;
                _taldaren51sim.WRITE_Frame(buffer);
            }
            while (!_cmsbootsim.isDeviceAttached)
            {
                Delay(10);
                i++;
                if (i > 0x3e8)
                {
                    MessageBox.Show("仿真器超时", "仿真器超时", MessageBoxButtons.OK);
                    this.button2.Enabled = true;
                    return;
                }
            }
            if (_cmsbootsim.isDeviceAttached)
            {
                this.Code_Update(Resource.Program);
            }
            else
            {
                MessageBox.Show("升级错误", "升级错误", MessageBoxButtons.OK);
            }
            this.button2.Enabled = true;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            Environment.Exit(0);
        }

        private string getsimver(usbWriter writer)
        {
            byte[] buffer = new byte[0x40];
            byte[] inFrame = new byte[0x40];
            buffer[1] = 2;
            buffer[0] = 2;
            writer.WRITE_Frame(buffer);
            if (writer.Read_Frame(ref inFrame) != 0)
            {
                return "错误";
            }
            return this.GetVerFromCode(inFrame, 5);
        }

        private string getsimnum(usbWriter writer)
        {
            byte[] buffer = new byte[0x40];
            byte[] inFrame = new byte[0x40];
            buffer[1] = 2;
            buffer[0] = 2;
            writer.WRITE_Frame(buffer);
            if (writer.Read_Frame(ref inFrame) != 0)
            {
                return "错误";
            }
            return ((inFrame[3] * 0x100) + inFrame[2]).ToString("D5");
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            if (_taldaren51sim.isDeviceAttached)
            {
                string version = this.getsimver(_taldaren51sim);
                this.lbHardwareStatus.Text = "TALDAREN ICE V8 For 51已连接" + version;
                this.lbHardwareID.Text = this.getsimnum(_taldaren51sim);
            }
            else if (_cmsbootsim.isDeviceAttached)
            {
                this.lbHardwareStatus.Text = "TALDAREN ICE V8 Boot已连接";
                this.lbHardwareID.Text = this.getsimnum(_cmsbootsim);
            }
            else
            {
                this.lbHardwareStatus.Text = "未连接";
                this.lbHardwareID.Text = "未连接";
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormUpdate));
            this.label1 = new System.Windows.Forms.Label();
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lbHardwareID = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.lbHardwareStatus = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.label5 = new System.Windows.Forms.Label();
            this.lbFile51Ver = new System.Windows.Forms.Label();
            base.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(0x3d, 0x13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(0x4d, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "烧写器序列号";
            this.button2.Location = new System.Drawing.Point(0x5d, 120);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(0x51, 0x17);
            this.button2.TabIndex = 2;
            this.button2.Text = "升级";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new EventHandler(this.Update_Click);
            this.button3.DialogResult = DialogResult.Cancel;
            this.button3.Location = new System.Drawing.Point(0x10a, 120);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(0x4b, 0x17);
            this.button3.TabIndex = 3;
            this.button3.Text = "退出";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new EventHandler(this.button3_Click);
            this.progressBar1.Location = new System.Drawing.Point(0x33, 70);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(0x16f, 0x17);
            this.progressBar1.Step = 1;
            this.progressBar1.TabIndex = 4;
            this.lbHardwareID.AutoSize = true;
            this.lbHardwareID.Location = new System.Drawing.Point(0x90, 0x13);
            this.lbHardwareID.Name = "lbHardwareID";
            this.lbHardwareID.Size = new System.Drawing.Size(0x29, 12);
            this.lbHardwareID.TabIndex = 5;
            this.lbHardwareID.Text = "label2";
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(0x3d, 0x2b);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(0x41, 12);
            this.label3.TabIndex = 6;
            this.label3.Text = "烧写器状态";
            this.lbHardwareStatus.AutoSize = true;
            this.lbHardwareStatus.Location = new System.Drawing.Point(0x90, 0x2b);
            this.lbHardwareStatus.Name = "lbHardwareStatus";
            this.lbHardwareStatus.Size = new System.Drawing.Size(0x29, 12);
            this.lbHardwareStatus.TabIndex = 7;
            this.lbHardwareStatus.Text = "label4";
            this.timer1.Enabled = true;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(0x2d, 100);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(0x29, 12);
            this.label5.TabIndex = 8;
            this.label5.Text = "版本号";
            this.lbFile51Ver.AutoSize = true;
            this.lbFile51Ver.Location = new System.Drawing.Point(0x5d, 100);
            this.lbFile51Ver.Name = "lbFile51Ver";
            this.lbFile51Ver.Size = new System.Drawing.Size(0x59, 12);
            this.lbFile51Ver.TabIndex = 9;
            this.lbFile51Ver.Text = "V1.05 - 190101";
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0x1db, 160);
            base.Controls.Add(this.lbFile51Ver);
            base.Controls.Add(this.label5);
            base.Controls.Add(this.lbHardwareStatus);
            base.Controls.Add(this.label3);
            base.Controls.Add(this.lbHardwareID);
            base.Controls.Add(this.progressBar1);
            base.Controls.Add(this.button3);
            base.Controls.Add(this.button2);
            base.Controls.Add(this.label1);
            base.Icon = (Icon)resources.GetObject("$this.Icon");
            base.Name = "FormUpdate";
            this.Text = "TALDAREN-ICE8烧写器更新V1.07";
            base.Load += new EventHandler(this.FormUpdate_Load);
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Program.CurrentDomain_AssemblyResolve);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormUpdate());
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string name = "RALRENOR." + new AssemblyName(args.Name).Name + ".dll";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    return null;
                }
                byte[] rawAssembly = new byte[stream.Length];
                stream.Read(rawAssembly, 0, rawAssembly.Length);
                return Assembly.Load(rawAssembly);
            }
        }
    }

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode]
    internal class Resource
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resource()
        {
        }

        internal static byte[] Program
        {
            get
            {
                return (byte[]) ResourceManager.GetObject("Program", resourceCulture);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (ReferenceEquals(resourceMan, null))
                {
                    ResourceManager manager = new ResourceManager("RALRENOR.Resource", typeof(Resource).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }
    }
}

namespace RALRENOR.Properties
{
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;
    using System.Runtime.CompilerServices;

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (ReferenceEquals(resourceMan, null))
                {
                    ResourceManager manager = new ResourceManager("RALRENOR.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }
    }

    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings) SettingsBase.Synchronized(new Settings()));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}
