/*
 * Shows a settings dialog for the family-document checks and edits the `AuditSettings` object
 * passed to the constructor. The left list is built once from `BrasanixRegistry` into
 * `SettingsRow` objects, then filtered by the search box and grouped under section headers. The
 * right column is rebuilt in code for the selected row: severity pills, then one editor per
 * `SettingsCatalog` field, then a preview. Every editor writes straight into the draft and calls
 * `AfterEdit`, which rebuilds the right column, the preview and the changed-values counter. Only
 * `Save_Click` writes the draft to disk, through `_draft.Save`, before closing with a true
 * `DialogResult`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Brasanix.Core;
using Brasanix.Core.Ui;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Ui
{
    /// <summary>
    /// Окно настроек проверок. В нём можно поменять только то, что описано в SettingsCatalog —
    /// остальное диалог не показывает вовсе.
    ///
    /// Работает с копией настроек: пока не нажали «Сохранить», ничего не написано на диск, и
    /// «Отмена» откатывает всё. Диалогу безразлично, что это за свойства — он рисует то, что
    /// ему принёс каталог, и складывает правки обратно в настройки.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Every editor reads from and writes to this object. Nothing reaches the file until
        /// `Save_Click` calls `Save`.
        /// </summary>
        private readonly AuditSettings _draft;
        /// <summary>
        /// Holds the full, unfiltered set of rows in `Meta.Order` sequence. `Select` walks it to
        /// clear the selection flags, and `ResetAll_Click` walks it to refresh every row.
        /// </summary>
        private readonly List<SettingsRow> _rows = new List<SettingsRow>();
        /// <summary>
        /// Bound to `ChecksList`. It mixes `SettingsSection` headers with `SettingsRow` items,
        /// which is why its element type is `object`. `FillList` rebuilds it.
        /// </summary>
        private readonly ObservableCollection<object> _list = new ObservableCollection<object>();
        /// <summary>
        /// The row shown in the right column, or null when none is shown. Every editing handler
        /// checks it before writing.
        /// </summary>
        private SettingsRow _selected;

        public SettingsWindow(AuditSettings draft)
        {
            InitializeComponent();
            // A null draft throws at once, so no handler below has to guard against it.
            _draft = draft ?? throw new ArgumentNullException(nameof(draft));

            ChecksList.ItemsSource = _list;
            PathText.Text = AuditSettings.FilePath;

            // The theme resources must be registered before any rows or fields are built, because
            // every BrasanixTheme.Brush and Resources["FUi"] lookup below reads from this
            // dictionary.
            BrasanixTheme.Register(Resources);
            // The theme event is static. Without the matching unsubscribe on `Closed`, the closed
            // window would stay referenced and would keep rebuilding its list on every theme
            // change.
            BrasanixTheme.Changed += Theme_Changed;
            Closed += (s, e) => BrasanixTheme.Changed -= Theme_Changed;

            // Rows must exist before `FillList` groups them and before `Select` picks the first
            // one.
            BuildRows();
            FillList();
            // With no family-document checks, `FirstOrDefault` gives null and `Select` shows the
            // "nothing found" placeholder.
            Select(_rows.FirstOrDefault());
            UpdateChangedChip();
        }

        private void Theme_Changed(object sender, EventArgs e)
        {
            // Rebuilds the list and reselects the same row. The right column is made in code and
            // takes its brushes when built, so rebuilding it is what applies the new theme.
            FillList();
            Select(_selected);
        }

        // ---------------- список ----------------

        private void BuildRows()
        {
            // Clearing first makes a repeated call start from an empty list instead of adding
            // duplicates.
            _rows.Clear();
            // Keeps only checks scoped to family documents, sorted by `Meta.Order`.
            // `SettingsCatalog.For` may give a row no settings description, and `BuildFields`
            // handles that null case.
            foreach (var r in BrasanixRegistry.Checks.Where(c => c.Meta.Scope == CheckScope.FamilyDocument)
                                                  .OrderBy(c => c.Meta.Order).ToList())
                _rows.Add(new SettingsRow(r, SettingsCatalog.For(r.Meta.Id), _draft));
        }

        private void FillList()
        {
            // The current search text is passed unchanged to each row's `Matches`.
            var query = SearchBox.Text;
            _list.Clear();

            // `GroupBy` keeps groups in order of their first matching row, and keeps rows in
            // `Order` sequence inside each group. Example: A in group X, B in group Y, C in group
            // X gives X header, A, C, then Y header, B.
            foreach (var group in _rows.Where(r => r.Matches(query)).ToList().GroupBy(r => r.GroupName))
            {
                _list.Add(new SettingsSection(group.Key));
                foreach (var row in group) _list.Add(row);
            }
        }

        /// <summary>
        /// Refills on every keystroke. The selection is left alone, so the right column can still
        /// show a row the filter has just hidden.
        /// </summary>
        private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) { FillList(); }

        private void Row_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked element carries its `SettingsRow` in `Tag`. Any other tag is ignored.
            var row = (sender as FrameworkElement)?.Tag as SettingsRow;
            if (row != null) Select(row);
        }

        // Глазик — отдельная кнопка, ей нельзя перехватывать клик по строке.
        private void Toggle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.Tag as SettingsRow;
            // Only refreshes that row's own display. It neither selects the row nor rebuilds the
            // right column or the counter.
            if (row != null) row.Refresh();
        }

        // ---------------- правая колонка ----------------

        private void Select(SettingsRow row)
        {
            _selected = row;
            // Compares by reference, so exactly the given row, or none when it is null, ends up
            // marked selected.
            foreach (var r in _rows) r.Selected = ReferenceEquals(r, row);

            // With no row, every right-column panel is emptied so nothing from an earlier
            // selection stays on screen.
            if (row == null)
            {
                SelName.Text = "Проверок не нашлось";
                SelId.Text = string.Empty;
                SelDesc.Text = string.Empty;
                SeverityBox.Children.Clear();
                FieldsBox.Children.Clear();
                PreviewText.Text = string.Empty;
                SeverityReset.Text = string.Empty;
                return;
            }

            SelName.Text = row.Name;
            // The two leading spaces separate the id from the name shown beside it.
            SelId.Text = "  " + row.CheckId;
            SelDesc.Text = row.Description;

            // Severity and fields come first so the preview reflects the same draft state the
            // editors show.
            BuildSeverity(row);
            BuildFields(row);
            UpdatePreview();
        }

        // ---------------- важность ----------------

        /// <summary>
        /// Три пилюли «Важно / Нужно исправить / Совет». Выбранная залита и выделена цветом
        /// своей важности, остальные прозрачные. Пилюли собираются заново при каждом выборе
        /// и после каждой правки.
        /// </summary>
        private void BuildSeverity(SettingsRow row)
        {
            SeverityBox.Children.Clear();

            // An override stored in the draft wins. Otherwise the check's default severity counts
            // as chosen.
            var current = _draft.SeverityOf(row.CheckId) ?? row.DefaultSeverity;

            // The pills always appear in this fixed order: Error, Warning, Info.
            foreach (Severity severity in new[] { Severity.Error, Severity.Warning, Severity.Info })
            {
                var chosen = severity == current;

                var label = new TextBlock
                {
                    Text = CheckReport.Label(severity),
                    FontFamily = (System.Windows.Media.FontFamily)Resources["FUi"],
                    FontSize = 11.5,
                    FontWeight = chosen ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = BrasanixTheme.Brush(Resources, chosen ? SeverityKey(severity) : "Text2"),
                };

                var pill = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 4, 10, 4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = chosen
                        ? BrasanixTheme.Brush(Resources, "Surface")
                        : System.Windows.Media.Brushes.Transparent,
                    Child = label,
                    Tag = severity,
                };
                pill.MouseLeftButtonUp += Severity_Click;

                SeverityBox.Children.Add(pill);
            }

            // The reset hint appears only when an override is actually stored, not merely when the
            // shown value differs from the default.
            var overridden = _draft.SeverityOf(row.CheckId) != null;
            SeverityReset.Text = overridden
                ? "по умолчанию " + CheckReport.Label(row.DefaultSeverity) + " ↺"
                : string.Empty;
        }

        /// <summary>
        /// Maps a severity to its theme brush key. Any value other than Error or Warning falls to
        /// `SevInfo`.
        /// </summary>
        private static string SeverityKey(Severity severity)
        {
            switch (severity)
            {
                case Severity.Error: return "SevError";
                case Severity.Warning: return "SevWarn";
                default: return "SevInfo";
            }
        }

        private void Severity_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_selected == null) return;
            // Ignores clicks from any element whose `Tag` is not a `Severity`.
            if (!((sender as FrameworkElement)?.Tag is Severity severity)) return;

            // Совпало с умолчанием — возвращаем к умолчанию, чтобы файл остался пустым.
            _draft.SetSeverity(_selected.CheckId,
                severity == _selected.DefaultSeverity ? (Severity?)null : severity);

            AfterEdit();
        }

        private void SeverityReset_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_selected == null) return;
            // Null removes the override, so the check falls back to its default severity.
            _draft.SetSeverity(_selected.CheckId, null);
            AfterEdit();
        }

        // ---------------- поля ----------------

        /// <summary>Свойства собираются из описания, а не пишутся по одному руками.</summary>
        private void BuildFields(SettingsRow row)
        {
            FieldsBox.Children.Clear();

            // A check without a catalog entry, or with an empty field list, gets an explanatory
            // note instead of editors.
            if (row.Settings == null || row.Settings.Fields.Count == 0)
            {
                FieldsBox.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 12, 14, 12),
                    Background = BrasanixTheme.Brush(Resources, "Surface2"),
                    BorderBrush = BrasanixTheme.Brush(Resources, "Border2"),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = "У этой проверки настраивать нечего: правило объективное, порогов у него нет. "
                             + "Можно только выключить или сменить важность.",
                        TextWrapping = TextWrapping.Wrap,
                        FontFamily = (System.Windows.Media.FontFamily)Resources["FUi"],
                        FontSize = 11.5,
                        Foreground = BrasanixTheme.Brush(Resources, "Text3"),
                    },
                });
                return;
            }

            // Adds one editor row per field, in the order the catalog lists them.
            foreach (var field in row.Settings.Fields)
                FieldsBox.Children.Add(FieldRow(field));
        }

        private UIElement FieldRow(SettingField field)
        {
            // A fixed 150-pixel label column keeps editors aligned across fields. The editor takes
            // the remaining width.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var label = new TextBlock
            {
                Text = field.Label,
                FontFamily = (System.Windows.Media.FontFamily)Resources["FUi"],
                FontSize = 12,
                Margin = new Thickness(0, 6, 10, 0),
                Foreground = BrasanixTheme.Brush(Resources, "Text2"),
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            // Stacks the editor line above an optional note.
            var side = new StackPanel();
            Grid.SetColumn(side, 1);
            grid.Children.Add(side);

            var line = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            side.Children.Add(line);

            // A kind not listed here leaves the line without an editor, though the unit and reset
            // hint can still appear.
            switch (field.Kind)
            {
                case FieldKind.Number:
                    line.Children.Add(NumberBox(field));
                    break;

                case FieldKind.Text:
                    line.Children.Add(TextBoxFor(field));
                    break;

                case FieldKind.Check:
                    line.Children.Add(CheckFor(field));
                    break;

                case FieldKind.Select:
                    line.Children.Add(SelectFor(field));
                    break;

                case FieldKind.Chips:
                    ChipsInto(line, field);
                    break;
            }

            if (!string.IsNullOrEmpty(field.Unit))
                line.Children.Add(new TextBlock
                {
                    Text = field.Unit,
                    FontFamily = (System.Windows.Media.FontFamily)Resources["FUi"],
                    FontSize = 11.5,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = BrasanixTheme.Brush(Resources, "Text3"),
                });

            // The reset hint appears only for a changed field. Clicking it restores that one field
            // and rebuilds everything through `AfterEdit`.
            if (field.IsChanged(_draft))
            {
                var reset = new TextBlock
                {
                    Text = "по умолчанию " + field.Show(field.Default) + " ↺",
                    FontFamily = (System.Windows.Media.FontFamily)Resources["FUi"],
                    FontSize = 11,
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Foreground = BrasanixTheme.Brush(Resources, "Accent"),
                };
                reset.MouseLeftButtonUp += (s, e) =>
                {
                    field.Reset(_draft);
                    AfterEdit();
                };
                line.Children.Add(reset);
            }

            if (!string.IsNullOrEmpty(field.Note))
                side.Children.Add(new TextBlock
                {
                    Text = field.Note,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    FontFamily = (System.Windows.Media.FontFamily)Resources["FUi"],
                    FontSize = 11,
                    Margin = new Thickness(0, 5, 0, 0),
                    Foreground = BrasanixTheme.Brush(Resources, "Text3"),
                });

            return grid;
        }

        /// <summary>
        /// Число с кнопками «−» и «+». Стрелки ↑↓ и колёсико тоже меняют значение в поле.
        ///
        /// Набранное сохраняется по Enter и при уходе фокуса, а не на каждое нажатие;
        /// Escape возвращает сохранённое значение.
        /// </summary>
        private UIElement NumberBox(SettingField field)
        {
            // Any positive `Decimals` shows up to three decimals, otherwise an integer. The
            // current culture supplies the separator, so under Russian settings 1.25 shows as
            // "1,25".
            string Show(double v) => v.ToString(field.Decimals > 0 ? "0.###" : "0", CultureInfo.CurrentCulture);

            // Rounds first, then limits to the range. Example: an integer field with range 0–100
            // and input 150.6 rounds to 151, then clamps to 100.
            double Clamp(double v) => Math.Max(field.Min, Math.Min(field.Max,
                field.Decimals > 0 ? Math.Round(v, 3) : Math.Round(v)));

            var box = new TextBox
            {
                Text = Show(Convert.ToDouble(field.Read(_draft))),
                FontFamily = (System.Windows.Media.FontFamily)Resources["FMono"],
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                MinWidth = 52,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0, 4, 0, 4),
                Foreground = BrasanixTheme.Brush(Resources, field.IsChanged(_draft) ? "Accent" : "Text1"),
            };

            // Parses the typed text, clamps it and rewrites the box. It writes to the draft only
            // if the value really changed. A write calls `AfterEdit`, which rebuilds `FieldsBox`
            // and replaces this box.
            void Commit()
            {
                double current = Convert.ToDouble(field.Read(_draft));
                double? parsed = ParseNumber(box.Text);

                // Не распознано — возвращаем то, что было, а не молча ноль.
                double wanted = parsed == null ? current : Clamp(parsed.Value);

                box.Text = Show(wanted);
                // Leaving the box without a change skips both the write and the rebuild.
                if (Math.Abs(wanted - current) < 1e-9) return;

                field.Write(_draft, wanted);
                AfterEdit();
            }

            // Changes only the text. Example: stored 5, step 1, typed 8, then Up shows 9 while the
            // draft keeps 5 until Enter or focus loss commits.
            void Step(int direction)
            {
                // Шаг от того, что сейчас в поле: иначе щелчок «+» после ручной правки
                // считал бы от старого значения и тут же его затирал.
                double current = ParseNumber(box.Text) ?? Convert.ToDouble(field.Read(_draft));
                box.Text = Show(Clamp(current + direction * field.Step));
                box.SelectAll();
            }

            // Focus loss commits, so clicking elsewhere keeps what was typed.
            box.LostFocus += (s, e) => Commit();

            box.PreviewKeyDown += (s, e) =>
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.Enter:
                        Commit();
                        // Selecting all lets the next keystroke replace the number.
                        box.SelectAll();
                        e.Handled = true;
                        break;

                    case System.Windows.Input.Key.Escape:
                        box.Text = Show(Convert.ToDouble(field.Read(_draft)));   // отменяем — вернём прежнее
                        box.SelectAll();
                        e.Handled = true;
                        break;

                    case System.Windows.Input.Key.Up:
                        Step(+1);
                        e.Handled = true;
                        break;

                    case System.Windows.Input.Key.Down:
                        Step(-1);
                        e.Handled = true;
                        break;
                }
            };

            // Колёсико над полем крутит значение.
            box.PreviewMouseWheel += (s, e) =>
            {
                // Each wheel event moves one step in its direction, whatever the size of `Delta`.
                // Handling it stops the surrounding panel from scrolling.
                Step(e.Delta > 0 ? +1 : -1);
                e.Handled = true;
            };

            // Unlike arrow keys and the wheel, these buttons write at once. They start from the
            // typed text if it parses, so an uncommitted edit is the base.
            Border Stepper(int direction)
            {
                var glyph = new TextBlock
                {
                    Text = direction < 0 ? "−" : "+",
                    FontSize = 13,
                    Padding = new Thickness(9, 4, 9, 4),
                    Foreground = BrasanixTheme.Brush(Resources, "Text2"),
                };
                var b = new Border
                {
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = glyph,
                    Background = System.Windows.Media.Brushes.Transparent,
                };
                b.MouseLeftButtonUp += (s, e) =>
                {
                    double current = ParseNumber(box.Text) ?? Convert.ToDouble(field.Read(_draft));
                    double next = Clamp(current + direction * field.Step);

                    // At a bound nothing is written. Example: with the stored value at Max, "+"
                    // clamps back to Max, the values are equal, and no rebuild happens.
                    if (Math.Abs(next - Convert.ToDouble(field.Read(_draft))) < 1e-9) return;

                    field.Write(_draft, next);
                    AfterEdit();
                };
                return b;
            }

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(Stepper(-1));
            row.Children.Add(box);
            row.Children.Add(Stepper(+1));

            // The bordered frame groups "−", the value box and "+" into one control.
            return new Border
            {
                CornerRadius = new CornerRadius(7),
                BorderBrush = BrasanixTheme.Brush(Resources, "Border2"),
                BorderThickness = new Thickness(1),
                Background = BrasanixTheme.Brush(Resources, "Surface"),
                Child = row,
            };
        }

        /// <summary>«1,2» и «1.2» — одно и то же, раз уж у коллег русская раскладка.</summary>
        private static double? ParseNumber(string text)
        {
            // Empty or whitespace text gives null, and callers then fall back to the stored value.
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Spaces and non-breaking spaces are removed, and a comma always becomes the decimal
            // point. Example: "1 234,5" becomes "1234.5", which parses as 1234.5; "1,2" and "1.2"
            // both give 1.2.
            var normalized = text.Trim()
                                 .Replace(" ", string.Empty)
                                 .Replace("\u00A0", string.Empty)
                                 .Replace(',', '.');

            // The invariant culture fixes the dot as separator after normalising.
            // `NumberStyles.Float` allows a sign and an exponent but no group separators.
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : (double?)null;
        }

        /// <summary>Текстовое поле; многострочное — побольше и с переносами. Сохраняется при уходе фокуса.</summary>
        private UIElement TextBoxFor(SettingField field)
        {
            // A null stored text shows as an empty box.
            var box = new TextBox
            {
                Text = (string)field.Read(_draft) ?? string.Empty,
                MinWidth = 240,
                Padding = new Thickness(10, 6, 10, 6),
                FontFamily = (System.Windows.Media.FontFamily)Resources["FMono"],
                FontSize = 12.5,
                Background = BrasanixTheme.Brush(Resources, "Surface"),
                Foreground = BrasanixTheme.Brush(Resources, "Text1"),
                BorderBrush = BrasanixTheme.Brush(Resources, "Border2"),
                BorderThickness = new Thickness(1),
            };

            // Only multiline fields accept Enter as a new line, and only they get a fixed size,
            // wrapping and a scroll bar.
            if (field.Multiline)
            {
                box.Width = 430;
                box.Height = 92;
                box.AcceptsReturn = true;
                box.TextWrapping = TextWrapping.Wrap;
                box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                box.FontSize = 11.5;
            }

            void Commit()
            {
                // Unchanged text skips the write and the rebuild.
                if ((string)field.Read(_draft) == box.Text) return;

                field.Write(_draft, box.Text);
                AfterEdit();
            }

            box.LostFocus += (s, e) => Commit();

            // A single-line box does not keep Enter, so the default Save can run without the box
            // losing focus. The text is written first so Save sees it.
            box.PreviewKeyDown += (s, e) =>
            {
                if (!field.Multiline && e.Key == System.Windows.Input.Key.Enter) Commit();
            };

            return box;
        }

        private UIElement CheckFor(SettingField field)
        {
            // The stored value must be a `bool`, or this cast throws.
            var box = new CheckBox
            {
                IsChecked = (bool)field.Read(_draft),
                Content = field.CheckLabel,
                FontFamily = (System.Windows.Media.FontFamily)Resources["FUi"],
                FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = BrasanixTheme.Brush(Resources, "Text1"),
            };

            // `Click` fires only on user interaction, so setting `IsChecked` above does not write
            // back.
            box.Click += (s, e) =>
            {
                field.Write(_draft, box.IsChecked == true);
                AfterEdit();
            };

            return box;
        }

        /// <summary>
        /// Плашка с именем выбранного варианта и стрелкой. Клик по ней переключает
        /// на следующий вариант по кругу.
        /// </summary>
        private UIElement SelectFor(SettingField field)
        {
            // The stored value is an index into `Options`. An index out of range shows "—".
            var index = Convert.ToInt32(field.Read(_draft));
            var options = field.Options ?? new string[0];
            string current = (index >= 0 && index < options.Length) ? options[index] : "—";

            // Следующий по кругу: для двух пунктов и тех четырёх, что есть сейчас, этого
            // достаточно, а выпадающий список в Revit-окне потребовал бы своего стиля.
            var line = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            line.Children.Add(new TextBlock
            {
                Text = current,
                FontFamily = (System.Windows.Media.FontFamily)Resources["FUi"],
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = BrasanixTheme.Brush(Resources, "Text1"),
            });

            line.Children.Add(new TextBlock
            {
                Text = " ▾",
                FontSize = 9,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = BrasanixTheme.Brush(Resources, "Text3"),
            });

            var plate = new Border
            {
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 5, 10, 5),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = BrasanixTheme.Brush(Resources, "Surface"),
                BorderBrush = BrasanixTheme.Brush(Resources, "Border2"),
                BorderThickness = new Thickness(1),
                Child = line,
            };

            plate.MouseLeftButtonUp += (s, e) =>
            {
                // With no options, a click does nothing.
                if (options.Length == 0) return;
                // Wraps around: with four options, index 3 becomes 0. An out-of-range index of −1
                // also becomes 0.
                field.Write(_draft, (index + 1) % options.Length);
                AfterEdit();
            };

            return plate;
        }

        // ---------------- списки (ключи типоразмеров) ----------------

        /// <summary>
        /// Список в виде пилюль. «×» удаляет пилюлю, поле ввода в конце добавляет новое
        /// значение по Enter; повтор без учёта регистра второй раз не добавляется.
        /// </summary>
        private void ChipsInto(Panel line, SettingField field)
        {
            // A null list is treated as empty.
            var items = (List<string>)field.Read(_draft) ?? new List<string>();

            foreach (var item in items)
            {
                var value = item;

                var remove = new TextBlock
                {
                    Text = "×",
                    Margin = new Thickness(7, 0, 0, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Foreground = BrasanixTheme.Brush(Resources, "Text3"),
                };
                remove.MouseLeftButtonUp += (s, e) =>
                {
                    // Works on a copy and writes the new list back, leaving the list read from the
                    // draft untouched. `Remove` drops only the first exact, case-sensitive match.
                    var next = new List<string>(items);
                    next.Remove(value);
                    field.Write(_draft, next);
                    AfterEdit();
                };

                var inner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                inner.Children.Add(new TextBlock
                {
                    Text = value,
                    FontFamily = (System.Windows.Media.FontFamily)Resources["FMono"],
                    FontSize = 11.5,
                    Foreground = BrasanixTheme.Brush(Resources, "Text1"),
                });
                inner.Children.Add(remove);

                line.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(9, 4, 9, 4),
                    Margin = new Thickness(0, 0, 6, 6),
                    Background = BrasanixTheme.Brush(Resources, "Surface"),
                    BorderBrush = BrasanixTheme.Brush(Resources, "Border2"),
                    BorderThickness = new Thickness(1),
                    Child = inner,
                });
            }

            // Новое имя: одна строка, Enter добавляет. Кнопка «+ добавить» тут лишняя —
            // варианта добавления ровно один, и он же ясен без подсказки.
            var input = new System.Windows.Controls.TextBox
            {
                Width = 160,
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 0, 6),
                FontFamily = (System.Windows.Media.FontFamily)Resources["FMono"],
                FontSize = 11.5,
                Background = BrasanixTheme.Brush(Resources, "Surface"),
                Foreground = BrasanixTheme.Brush(Resources, "Text1"),
                BorderBrush = BrasanixTheme.Brush(Resources, "Accent"),
                BorderThickness = new Thickness(1),
                ToolTip = "Впиши значение и нажми Enter",
            };

            // Only Enter acts; other keys type normally.
            input.KeyDown += (s, e) =>
            {
                if (e.Key != System.Windows.Input.Key.Enter) return;
                e.Handled = true;

                // Surrounding spaces are trimmed, and blank input adds nothing.
                var value = input.Text.Trim();
                if (value.Length == 0) return;

                var next = new List<string>(items);
                // The duplicate check ignores case in the current culture. Example: typing "abc"
                // when "ABC" exists leaves the list as it is, but the write and rebuild still run,
                // so the input comes back empty.
                if (!next.Contains(value, StringComparer.CurrentCultureIgnoreCase)) next.Add(value);

                field.Write(_draft, next);
                AfterEdit();
            };

            line.Children.Add(input);
        }

        /// <summary>После правки перерисовывает правую колонку, пример и счётчик изменений.</summary>
        private void AfterEdit()
        {
            // With no selection, only the preview and the counter are refreshed.
            if (_selected != null)
            {
                // Перерисовываются и кнопки важности: «сбросить» у них про то, совпало ли
                // значение с умолчанием, и после правки этого поля могло выключиться.
                BuildSeverity(_selected);
                BuildFields(_selected);
                // Updates the selected row in the left list to match the edit.
                _selected.Refresh();
            }
            UpdatePreview();
            UpdateChangedChip();
        }

        private void UpdatePreview()
        {
            // A missing selection, catalog entry or preview delegate shows "—".
            var preview = _selected?.Settings?.PreviewOf;
            PreviewText.Text = preview != null ? preview(_draft) : "—";
        }

        private void UpdateChangedChip()
        {
            // Counts changes across the whole draft, not just the selected check.
            var count = SettingsCatalog.ChangedCount(_draft);
            ChangedChip.Content = count == 0
                ? "всё по умолчанию"
                : count + " " + Plurals.Of(count, "значение изменено", "значения изменено", "значений изменено") + " · сбросить";
            // Disabled at zero, since there is nothing to reset.
            ChangedChip.IsEnabled = count > 0;
        }

        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless the user confirms. `Ask` defaults to No.
            if (!Ask("Сбросить настройки?",
                     "Все пороги, списки и назначенная важность вернутся к умолчаниям. "
                     + "Выключенные проверки останутся выключенными."))
                return;

            SettingsCatalog.ResetAll(_draft);

            // A reset can touch any check, so every row is refreshed, not only the selected one.
            foreach (var row in _rows) row.Refresh();
            AfterEdit();
        }

        // ---------------- кнопки окна ----------------

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If `Save` throws, the message and file path are shown and the window stays open
                // with the draft as it was.
                _draft.Save();
            }
            catch (Exception ex)
            {
                Say("Не сохранилось", ex.Message + "\n\nПуть: " + AuditSettings.FilePath);
                return;
            }

            // True is set only after a successful save.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without calling `Save`, so nothing is written to the file.
            DialogResult = false;
            Close();
        }

        // ---------------- сообщения Brasanix ----------------

        private static void Say(string title, string text)
        {
            // Shows a Revit task dialog whose caption is the title prefixed with "Brasanix · ".
            new Autodesk.Revit.UI.TaskDialog("Brasanix · " + title)
            {
                MainInstruction = title,
                MainContent = text,
            }.Show();
        }

        private static bool Ask(string title, string text)
        {
            // Returns true only when the user picks Yes. The default button is No.
            return new Autodesk.Revit.UI.TaskDialog("Brasanix · " + title)
            {
                MainInstruction = title,
                MainContent = text,
                CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Yes | Autodesk.Revit.UI.TaskDialogCommonButtons.No,
                DefaultButton = Autodesk.Revit.UI.TaskDialogResult.No,
            }.Show() == Autodesk.Revit.UI.TaskDialogResult.Yes;
        }
    }
}
