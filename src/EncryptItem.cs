/*
 * Holds one input file in the batch list, together with its computed output path, byte size,
 * detail text and status. It also exposes display strings and a badge brush derived from the
 * status, for WPF binding. The constructor and ApplyOutputFolder both derive OutputPath through
 * PackagerRunner.BuildOutputPath from the input path and an output folder. Setting ItemStatus to a
 * different value calls RaiseAll, which announces the derived display properties so bound rows
 * redraw. The plain auto-properties such as Detail raise nothing on their own.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRM_X5Client
{
    // 加密/密钥封装任务项（绑定到文件列表）。
    public class EncryptItem : INotifyPropertyChanged
    {
        public string InputPath { get; set; } = "";
        public string OutputPath { get; set; } = "";
        public string Detail { get; set; } = "";
        /// <summary>
        /// -1 marks an unknown size, and SizeText shows "-" for any negative value.
        /// </summary>
        public long FileSize { get; set; } = -1L;

        private EncryptStatus _itemStatus;
        /// <summary>
        /// Assigning the current value returns early, so re-setting the same status raises no
        /// notification. A change to Detail alone needs an explicit RaiseAll to reach the view.
        /// </summary>
        public EncryptStatus ItemStatus
        {
            get { return _itemStatus; }
            set
            {
                if (_itemStatus == value)
                {
                    return;
                }
                _itemStatus = value;
                RaiseAll();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The output folder is handed unchanged to BuildOutputPath. The size is read only if the
        /// file exists at construction time. Any exception from the existence check or FileInfo
        /// leaves FileSize at -1.
        /// </summary>
        public EncryptItem(string inputPath, string outputFolder = "")
        {
            InputPath = inputPath;
            OutputPath = PackagerRunner.BuildOutputPath(inputPath, outputFolder);
            try
            {
                if (File.Exists(inputPath))
                {
                    FileSize = new FileInfo(inputPath).Length;
                }
            }
            catch
            {
                FileSize = -1L;
            }
        }

        // 输出目录变更后重算输出路径
        public void ApplyOutputFolder(string outputFolder)
        {
            // Only OutputPath is recomputed, and no change notification is raised here.
            OutputPath = PackagerRunner.BuildOutputPath(InputPath, outputFolder);
        }

        public string FileName { get { return Path.GetFileName(InputPath); } }
        public string DirectoryName { get { return Path.GetDirectoryName(InputPath); } }

        public string SizeText
        {
            get
            {
                if (FileSize >= 0)
                {
                    return FormatSize(FileSize);
                }
                return "-";
            }
        }

        public string StatusText
        {
            get
            {
                // Any value not matched by the five listed cases shows "-".
                switch (ItemStatus)
                {
                    case EncryptStatus.Waiting:
                        return AppStrings.L("Status.Waiting");
                    case EncryptStatus.GettingParams:
                        return AppStrings.L("Status.GettingParams");
                    case EncryptStatus.Encrypting:
                        return AppStrings.L("Status.Encrypting");
                    case EncryptStatus.Done:
                        return AppStrings.L("Status.Done");
                    case EncryptStatus.Failed:
                        return AppStrings.L("Status.Failed");
                    default:
                        return "-";
                }
            }
        }

        // 状态徽章颜色：完成绿 / 失败红 / 运行蓝 / 其余深灰
        public Brush StatusBrush
        {
            get
            {
                // A new brush is built on every read, so no brush instance is shared between rows.
                switch (ItemStatus)
                {
                    case EncryptStatus.Done:
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));
                    case EncryptStatus.Failed:
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BE1E1E"));
                    case EncryptStatus.GettingParams:
                    case EncryptStatus.Encrypting:
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
                    default:
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2329"));
                }
            }
        }

        /// <summary>
        /// Announces exactly the five derived display properties by name. ItemStatus, Detail and
        /// OutputPath are not announced, so bindings to those are not refreshed through this
        /// method. With no subscriber nothing is raised.
        /// </summary>
        public void RaiseAll()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("StatusText"));
                PropertyChanged(this, new PropertyChangedEventArgs("StatusBrush"));
                PropertyChanged(this, new PropertyChangedEventArgs("SizeText"));
                PropertyChanged(this, new PropertyChangedEventArgs("FileName"));
                PropertyChanged(this, new PropertyChangedEventArgs("DirectoryName"));
            }
        }

        /// <summary>
        /// Each step divides by 1024 and returns at the first unit whose value stays below 1024.
        /// For example, 1,572,864 bytes is 1536.0 KB, which is not below 1024, so the result is
        /// "1.5 MB". Values of 1024 GB or more stay in GB with two decimals.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes.ToString() + " B";
            double kb = bytes / 1024.0;
            if (kb < 1024) return kb.ToString("0.0") + " KB";
            double mb = kb / 1024.0;
            if (mb < 1024) return mb.ToString("0.0") + " MB";
            return (mb / 1024.0).ToString("0.00") + " GB";
        }
    }
}
