/*
 * Backs a settings dialog for Rnx2Rtkp options by wrapping one Rnx2RtkpSettings object and
 * exposing its fields as bindable strings and booleans. Each setter turns UI text or choices into
 * the stored codes or numbers, raises change notifications and, for most fields, rebuilds the
 * summary text from the whole settings object. The base station type controls the base coordinate
 * type and whether its selector is enabled. OK validates, saves and asks the view to close with
 * true; Cancel asks it to close with false without saving.
 */
using BaselineSolver.Builders;
using BaselineSolver.Commands;
using BaselineSolver.Enums;
using BaselineSolver.Models;
using BaselineSolver.Services;
using BaselineSolver.Validation;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Windows.Input;

namespace BaselineSolver.ViewModels
{
    public class Rnx2RtkpConfigViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Every property below reads and writes this object directly, so UI edits change it
        /// immediately, before OK is pressed.
        /// </summary>
        private BaselineSolver.Models.Rnx2RtkpSettings _settings;

        public BaselineSolver.Models.Rnx2RtkpSettings Settings
        {
            get => _settings;
            // Replacing the whole object notifies only Settings and refreshes the summary; the
            // individual wrapper properties are not re-announced.
            set
            {
                _settings = value;
                OnPropertyChanged(nameof(Settings));
                UpdateSummary();
            }
        }
        private string _txtRnxSummary;
        public System.Windows.Input.ICommand SelectBaseObsCommand { get; }

        public Rnx2RtkpConfigViewModel()
        {
            // Created before Settings is assigned; the OK and Cancel commands are created at the
            // end of the constructor.
            SelectBaseObsCommand = new RelayCommand(SelectBaseObs);


            // When Load returns null, a new object with the defaults listed below is used; a
            // loaded object is kept as-is apart from the fix-ups that follow.
            var loaded = Rnx2RtkpSettingsService.Load();

            Settings = loaded ?? new Rnx2RtkpSettings
            {
                // 最初は GPS + GLO を使用
                NavSys = NavSysFlags.GPS | NavSysFlags.GLO,

                // Iono correction は BRDC から開始
                IonoOpt = 1,

                // Tropo correction は SAAS
                TropOpt = 1,

                // AR は fix-and-hold を推奨
                ArMode = 3,  // fix-and-hold
                ArThres = 3.0
            };
            // 既存設定に IonoOpt=0 が残っていた場合、新ロジックでは IonoOpt=0 は無効です。
            // ロードした旧設定で無効な値が残っている場合は自動でデフォルトに戻します。
            if (Settings.IonoOpt == 0)
            {
                // Rewriting 0 to 1 makes the stored code match what the IonoOpt getter displays,
                // since its switch shows "brdc" for both.
                Settings.IonoOpt = 1; // BRDC をデフォルトに
            }
            // 読み込んだ基準局種別に合わせて座標タイプのロックを反映する
            OnBaseStationTypeChanged();
            // Rebuilt here because the Settings setter refreshed the summary before the IonoOpt
            // and base-position fix-ups ran.
            TxtRnxSummary = Rnx2RtkpSummaryBuilder.Build(Settings);

            OkCommand = new RelayCommand(OnOk);
            CancelCommand = new RelayCommand(OnCancel);
        }

        private void OnOk()
        {
            // On failure every error is shown in one message box, one per line, and nothing is
            // saved or closed.
            var result = Rnx2RtkpValidator.Validate(Settings);
            if (!result.IsValid)
            {
                System.Windows.MessageBox.Show(
                    string.Join("\n", result.Errors),
                    "設定エラー",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return;
            }

            // Settings are saved before RequestClose(true) is raised.
            Rnx2RtkpSettingsService.Save(Settings);
            RequestClose?.Invoke(true);
        }

        private void OnCancel()
        {
            // Edits already written into Settings stay in the object but are not saved.
            RequestClose?.Invoke(false);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action<bool?>? RequestClose;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Parses with the current culture; null or unparsable text yields 0.
        /// </summary>
        private static double ParseOrZero(string? s)
            => double.TryParse(s, out var v) ? v : 0;

        #region POS MODE

        public string PosMode
        {
            // Unlisted codes such as 4 or 5 display as "static", while the stored code stays
            // unchanged until the user picks a value.
            get => Settings.PosMode switch
            {
                0 => "single",
                1 => "dgps",
                2 => "kinematic",
                3 => "static",
                6 => "ppp-kinematic",
                _ => "static"
            };
            set
            {
                // ToPosMode maps unknown text to 3, the code that displays as "static".
                Settings.PosMode = ToPosMode(value);
                OnPropertyChanged(nameof(PosMode));
                UpdateSummary();
            }
        }

        #endregion

        #region FREQUENCY & MASK

        public string Frequency
        {
            get => Settings.Frequency.ToString();
            set
            {
                // Unparsable text such as "abc" stores 1, while "0" or "-2" parse and are stored,
                // leaving the range check to the validator on OK.
                Settings.Frequency = int.TryParse(value, out var v) ? v : 1;
                OnPropertyChanged(nameof(Frequency));
                UpdateSummary();
            }
        }

        public string ElMask
        {
            get => Settings.ElMask.ToString();
            set
            {
                // Unparsable text becomes 0; out-of-range numbers such as 95 are stored and
                // rejected only by the validator.
                Settings.ElMask = ParseOrZero(value);
                OnPropertyChanged(nameof(ElMask));
                UpdateSummary();
            }
        }

        #endregion

        #region NAVSYS

        public bool UseGPS
        {
            get => Settings.NavSys.HasFlag(NavSysFlags.GPS);
            // Each checkbox toggles one bit of the shared NavSys flags through UpdateNavSys.
            set => UpdateNavSys(NavSysFlags.GPS, value);
        }

        public bool UseGLO
        {
            get => Settings.NavSys.HasFlag(NavSysFlags.GLO);
            set => UpdateNavSys(NavSysFlags.GLO, value);
        }

        public bool UseGAL
        {
            get => Settings.NavSys.HasFlag(NavSysFlags.GAL);
            set => UpdateNavSys(NavSysFlags.GAL, value);
        }

        public bool UseQZS
        {
            get => Settings.NavSys.HasFlag(NavSysFlags.QZS);
            set => UpdateNavSys(NavSysFlags.QZS, value);
        }

        #endregion

        #region AR

        public string ArMode
        {
            // Code 2 and other unlisted codes display as "continuous", the same choice ToArMode
            // falls back to with code 1.
            get => Settings.ArMode switch
            {
                0 => "off",
                1 => "continuous",
                3 => "fix-and-hold",
                _ => "continuous"
            };
            set
            {
                Settings.ArMode = ToArMode(value);
                OnPropertyChanged(nameof(ArMode));
                UpdateSummary();
            }
        }

        public string ArThres
        {
            get
            {
                // Formatted with the invariant culture and two decimals, so a value of 3 shows as
                // "3.00" in every locale.
                return Settings.ArThres.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // UI からカンマ/ドットどちらでも受け取り、内部は常に dot にする
                var normalized = value?.Replace(',', '.') ?? "3.0";
                if (double.TryParse(normalized, System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out var v))
                {
                    Settings.ArThres = v;
                }
                else
                {
                    // パース失敗してもデフォルトを入れて XML 書き出しが失敗しないようにする
                    Settings.ArThres = 3.0;
                }

                OnPropertyChanged(nameof(ArThres));
                UpdateSummary();
            }
        }
        public bool ArReset
        {
            // Stored as an integer: any nonzero value reads as true, and writes store exactly 1 or
            // 0.
            get => Settings.ArReset != 0;
            set
            {
                Settings.ArReset = value ? 1 : 0;
                OnPropertyChanged(nameof(ArReset));
                UpdateSummary();
            }
        }

        #endregion

        #region IONOTROPO

        public string IonoOpt
        {
            // Code 0 and other unlisted codes display as "brdc".
            get => Settings.IonoOpt switch
            {
                1 => "brdc",
                2 => "sbas",
                3 => "dual-freq",
                4 => "tec",
                _ => "brdc"
            };
            set
            {
                Settings.IonoOpt = ToIonoOpt(value);
                OnPropertyChanged(nameof(IonoOpt));
                UpdateSummary();
            }
        }


        public string TropOpt
        {
            get => Settings.TropOpt switch
            {
                1 => "saas",
                2 => "sbas",
                3 => "est-ztd",
                _ => "saas"
            };
            set
            {
                // Unknown text maps to 1, the code that displays as "saas".
                Settings.TropOpt = ToTropOpt(value);
                OnPropertyChanged(nameof(TropOpt));
                UpdateSummary();
            }
        }

        #endregion

        #region BASE POS

        public string BasePosTypeText
        {
            // Auto has no case here, so it displays as "llh".
            get => Settings.BasePosType switch
            {
                BasePosType.LLH => "llh",
                BasePosType.XYZ => "xyz",
                _ => "llh"
            };
            set
            {
                // Text other than "llh" or "xyz" selects LLH; the notification and summary refresh
                // happen only when the type actually changes.
                BasePosType newType = value switch
                {
                    "llh" => BasePosType.LLH,
                    "xyz" => BasePosType.XYZ,
                    _ => BasePosType.LLH
                };

                if (Settings.BasePosType != newType)
                {
                    Settings.BasePosType = newType;
                    OnPropertyChanged(nameof(BasePosTypeText));
                    UpdateSummary();
                }
            }
        }

        public string BasePos1
        {
            // G17 prints enough digits to round-trip the double, so coordinates are not shortened
            // on display.
            get => Settings.BasePos1.ToString("G17");
            set
            {
                // Parsed with the current culture; unparsable text keeps the previous value, and
                // the notification still fires so the field re-reads the stored number. BasePos2
                // and BasePos3 behave the same way.
                if (double.TryParse(value, out var v))
                    Settings.BasePos1 = v;
                OnPropertyChanged(nameof(BasePos1));
                UpdateSummary();
            }
        }

        public string BasePos2
        {
            get => Settings.BasePos2.ToString("G17");
            set
            {
                if (double.TryParse(value, out var v))
                    Settings.BasePos2 = v;
                OnPropertyChanged(nameof(BasePos2));
                UpdateSummary();
            }
        }

        public string BasePos3
        {
            get => Settings.BasePos3.ToString("G17");
            set
            {
                if (double.TryParse(value, out var v))
                    Settings.BasePos3 = v;
                OnPropertyChanged(nameof(BasePos3));
                UpdateSummary();
            }
        }

        #endregion
        public BaseStationType BaseStationType
        {
            get => Settings.BaseStationType;
            set
            {
                // Setting the same type does nothing; a change re-announces all three radio
                // properties because they derive from this value.
                if (Settings.BaseStationType != value)
                {
                    Settings.BaseStationType = value;
                    OnPropertyChanged(nameof(BaseStationType));
                    OnPropertyChanged(nameof(IsBaseFixed));
                    OnPropertyChanged(nameof(IsBaseRtcm));
                    OnPropertyChanged(nameof(IsBaseVrs));

                    // 固定以外では BasePosType を強制 auto にしてロックする
                    if (value == BaseStationType.BaseRtcm || value == BaseStationType.VRS)
                    {
                        // RTCM and VRS force Auto and disable the coordinate selector; any other
                        // type enables it and replaces a leftover Auto with LLH, since the
                        // validator rejects Auto for Fixed.
                        Settings.BasePosType = BasePosType.Auto;
                        OnPropertyChanged(nameof(BasePosTypeText));
                        IsBasePosTypeEnabled = false;
                    }
                    else
                    {
                        // 固定なら通常操作可能 = ロックを解除。
                        // BasePosType が Auto のままだと Fixed では不適切なので LLH を既定にする。
                        if (Settings.BasePosType == BasePosType.Auto)
                        {
                            Settings.BasePosType = BasePosType.LLH;
                            OnPropertyChanged(nameof(BasePosTypeText));
                        }
                        IsBasePosTypeEnabled = true;
                    }

                    UpdateSummary();
                }
            }
        }

        // ラジオボタン用 — true（bound true になっている時）で BaseStationType を設定する
        public bool IsBaseFixed
        {
            get => BaseStationType == BaseStationType.Fixed;
            // Only true acts: unchecking one radio button sends false, and the newly checked
            // button's true sets the type. IsBaseRtcm and IsBaseVrs work the same way.
            set { if (value) BaseStationType = BaseStationType.Fixed; }
        }

        public bool IsBaseRtcm
        {
            get => BaseStationType == BaseStationType.BaseRtcm;
            set { if (value) BaseStationType = BaseStationType.BaseRtcm; }
        }

        public bool IsBaseVrs
        {
            get => BaseStationType == BaseStationType.VRS;
            set { if (value) BaseStationType = BaseStationType.VRS; }
        }

        // Base 座標ラジオボタン群は固定基準局でのみ有効化する
        private bool _isBasePosTypeEnabled = true;
        /// <summary>
        /// The setter is private, so only the base-station logic changes this value, and it
        /// notifies only on a real change.
        /// </summary>
        public bool IsBasePosTypeEnabled
        {
            get => _isBasePosTypeEnabled;
            private set
            {
                if (_isBasePosTypeEnabled != value)
                {
                    _isBasePosTypeEnabled = value;
                    OnPropertyChanged(nameof(IsBasePosTypeEnabled));
                }
            }
        }


        #region INPUT FILE

        public string RoverObsPath
        {
            get => Settings.RoverObsPath;
            // Unlike the base path, changing the rover path does not rebuild the summary.
            set
            {
                Settings.RoverObsPath = value;
                OnPropertyChanged(nameof(RoverObsPath));
            }
        }

        #endregion

        public string BaseObsPath
        {
            get => Settings.BaseObsPath;
            set
            {
                Settings.BaseObsPath = value;
                OnPropertyChanged(nameof(BaseObsPath));
                UpdateSummary();
            }
        }

        public string TxtRnxSummary
        {
            get => _txtRnxSummary;
            set
            {
                _txtRnxSummary = value;
                OnPropertyChanged(nameof(TxtRnxSummary));
            }
        }
        private void UpdateSummary()
        {
            // The null guard covers calls made while Settings is unset.
            if (Settings == null) return;

            TxtRnxSummary = Rnx2RtkpSummaryBuilder.Build(Settings);
            OnPropertyChanged(nameof(TxtRnxSummary));
        }

        #region BUTTONS

        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        #endregion

        #region VALUE CONVERTERS

        private static int ToPosMode(string v) => v switch
        {
            "single" => 0,
            "dgps" => 1,
            "kinematic" => 2,
            "static" => 3,
            "ppp-kinematic" => 6,
            _ => 3
        };

        private static int ToArMode(string v) => v switch
        {
            "off" => 0,
            "continuous" => 1,
            "fix-and-hold" => 3,
            _ => 1
        };

        private static int ToIonoOpt(string v) => v switch
        {
            "brdc" => 1,
            "sbas" => 2,
            "dual-freq" => 3,
            "tec" => 4,
            _ => 1
        };

        private static int ToTropOpt(string v) => v switch
        {
            "saas" => 1,
            "sbas" => 2,
            "est-ztd" => 3,
            _ => 1
        };

        #endregion

        #region NAVSYS FLAGS

        private void UpdateNavSys(NavSysFlags flag, bool enabled)
        {
            // Bitwise OR sets the flag and AND with the complement clears it, leaving other
            // systems' bits untouched; all four checkboxes are re-announced because they read the
            // same value.
            if (enabled)
                Settings.NavSys |= flag;
            else
                Settings.NavSys &= ~flag;

            OnPropertyChanged(nameof(UseGPS));
            OnPropertyChanged(nameof(UseGLO));
            OnPropertyChanged(nameof(UseGAL));
            OnPropertyChanged(nameof(UseQZS));

            TxtRnxSummary = Rnx2RtkpSummaryBuilder.Build(Settings);
        }

        private void OnBaseStationTypeChanged()
        {
            // Used at construction to match the selector lock to the loaded type; unlike the
            // BaseStationType setter, it does not replace Auto with LLH for a Fixed type and does
            // not notify BasePosTypeText.
            if (BaseStationType == BaseStationType.BaseRtcm || BaseStationType == BaseStationType.VRS)
            {
                Settings.BasePosType = BasePosType.Auto;
                IsBasePosTypeEnabled = false;
            }
            else
            {
                IsBasePosTypeEnabled = true;
            }

            OnPropertyChanged(nameof(IsBaseFixed));
            OnPropertyChanged(nameof(IsBaseRtcm));
            OnPropertyChanged(nameof(IsBaseVrs));
        }
        private void SelectBaseObs()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Base OBS ファイルを選択",
                Filter = "RINEX OBS (*.obs;*.rnx)|*.obs;*.rnx|All files (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool, so only an explicit true counts as a chosen
            // file.
            if (dlg.ShowDialog() == true)
            {
                // Assigning through BaseObsPath rather than Settings raises the change
                // notification and refreshes the summary.
                BaseObsPath = dlg.FileName;
            }
        }
        #endregion
    }
}
