/*
 * Edits the two boundary-search factors of a FlexConfig in a modal dialog and previews them on a
 * 900 mm sample. The constructor fills both fields, arms _ready, shows the assembly version and
 * draws the first preview. After that, each text change redraws the preview and enables the two
 * reset buttons only when a factor differs from a fresh FlexConfig's defaults. Save parses the
 * fields into the same config object the window was given, persists it, and closes with true only
 * if saving succeeded. Cancel closes with false and writes nothing.
 */
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.Flex.Engine;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

using Button = System.Windows.Controls.Button;

namespace Brasanix.Module.Flex.Ui {

    /// <summary>The modal window for the «Найти границы» factors; a line under the
    /// factors previews them on a sample size.</summary>
    public partial class FlexSettingsWindow : Window {
        /// <summary>
        /// Sample size in mm for the preview line.
        /// </summary>
        const double Sample = 900.0;

        private readonly FlexConfig _config;
        private bool _ready;
        /// <summary>
        /// Default factors, built once on first use and shared by every instance of the window.
        /// </summary>
        private static FlexConfig _defaults;

        public FlexSettingsWindow(FlexConfig config) {
            InitializeComponent();
            BrasanixTheme.Register(Resources);
            // A null config is replaced by a fresh one, which Result then returns.
            _config = config ?? new FlexConfig();
            // Fill ends with _ready true, so the line after it is repeated only for clarity. The
            // first preview comes from the explicit Refresh below, not from TextChanged.
            Fill(_config);
            _ready = true;
            StatusVersion.Text = "Brasanix " + Version();
            Refresh();
        }

        public FlexConfig Result { get { return _config; } }

        private void Fill(FlexConfig config) {
            // _ready is false while the fields are set in code, so Field_Changed skips the
            // TextChanged events this raises.
            _ready = false;
            LoFactor.Text = Text(config.LoFactor);
            HiFactor.Text = Text(config.HiFactor);
            _ready = true;
        }

        private void Field_Changed(object sender, TextChangedEventArgs e) {
            if (!_ready) return;
            Refresh();
        }

        /// <summary>The preview line: these factors applied to a 900 mm sample.</summary>
        private void Refresh() {
            try {
                // Unparsable text falls back to the config's current factor, so a half-typed field
                // previews that value.
                double lo = Num(LoFactor.Text, _config.LoFactor);
                double hi = Num(HiFactor.Text, _config.HiFactor);
                // The lower end is rounded and floored at 0. For example, factors 0.5 and 1.5 give
                // 450–1350 mm.
                double zoneLo = Math.Max(0, Math.Round(Sample * lo));
                double zoneHi = Math.Round(Sample * hi);
                Preview.Text = FlexNumber.Text(Sample) + " мм  →  ползунок "
                             + FlexNumber.Text(zoneLo) + "–" + FlexNumber.Text(zoneHi) + " мм";
                bool custom = Math.Abs(lo - Defaults.LoFactor) > 1e-9
                           || Math.Abs(hi - Defaults.HiFactor) > 1e-9;
                ResetTop.IsEnabled = custom;
                ResetBottom.IsEnabled = custom;
            } catch (Exception e) {
                // Any failure is logged and swallowed.
                BrasanixLog.Write("flex: пример настроек не посчитался — " + e.Message);
            }
        }

        private static FlexConfig Defaults {
            get { return _defaults ?? (_defaults = new FlexConfig()); }
        }

        private void Defaults_Click(object sender, RoutedEventArgs e) {
            // With _ready true, setting the fields fires Field_Changed, which already refreshes.
            // The config itself changes only on Save.
            LoFactor.Text = Text(Defaults.LoFactor);
            HiFactor.Text = Text(Defaults.HiFactor);
            Refresh();
            StatusNote.Text = "Вернулось предложенное значение";
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
        }

        private void Save_Click(object sender, RoutedEventArgs e) {
            // A field that fails to parse keeps the config's current value instead of raising an
            // error.
            _config.LoFactor = Num(LoFactor.Text, _config.LoFactor);
            _config.HiFactor = Num(HiFactor.Text, _config.HiFactor);
            // When Save reports failure, the window stays open with a warning and DialogResult
            // unset.
            if (!_config.Save()) {
                StatusNote.Text = string.Empty;
                Say("Настройки не сохранились", "Подробности в brasanix.log.");
                return;
            }
            DialogResult = true;
        }

        private void Say(string title, string text) {
            MessageBox.Show(this, text, "Brasanix · " + title,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private static double Num(string text, double fallback) {
            double value;
            // Commas become dots and spaces are dropped before an invariant-culture parse. This
            // way the current-culture text written by Text reads back even where the decimal mark
            // is a comma.
            if (!double.TryParse((text ?? string.Empty).Replace(',', '.').Replace(" ", string.Empty).Trim(),
                                 NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return fallback;
            return value;
        }

        private static string Text(double value) {
            return value.ToString("0.###", CultureInfo.CurrentCulture);
        }

        private static string Version() {
            try {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Gives the major, minor and build parts of the executing assembly's version; a
                // missing version or any exception gives «1.0».
                return v == null ? "1.0" : v.ToString(3);
            } catch (Exception) { return "1.0"; }
        }
    }
}
