/*
 * Turns analysed poker hands into WPF result panels: a profit summary with all-in EV, a
 * per-position result table, per-position action frequencies, and stat cards. HandsResultView
 * first checks whether every row has been computed and, if not, returns only a prompt with a
 * calculate button. Otherwise it keeps the rows that have a net result and builds the summary
 * tiles, coverage note, chart, position table and method expander from those rows.
 * HandPositionResultRow gives the header, position and total rows the same column layout.
 * HandPositionActions reads the window's currentHands rather than a parameter, so that list must
 * be set before it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;


public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Builds the results view from the given rows. Rows without a net result are left out of every
    /// total, and the count of left-out rows is shown below the chart.
    /// </summary>
    FrameworkElement HandsResultView(List<HandAnalysisRecord> rows)
    {
        StackPanel panel = new();
        // Rows whose ProfitVersion is not 1 have not been computed for this view. If even one such
        // row exists, only the prompt and the calculate button are returned, and no partial totals
        // are shown.
        int required = rows.Count(h => h.ProfitVersion != 1);
        if (required > 0)
        {
            panel.Children.Add(Text(
                "Calculá la evolución de esta muestra",
                21,
                "#E6DCF6",
                true
            ));
            panel.Children.Add(new TextBlock
            {
                Text =
                    HandN(required) +
                    " manos necesitan reconstrucción de resultados. Se conserva el historial y " +
                    "se calcula una sola vez; después los filtros actualizan el gráfico al instante.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = B("#A8A1B8"),
                Margin = new Thickness(0, 12, 0, 16)
            });
            panel.Children.Add(Btn(
                "Calcular resultados y all-in EV",
                CalculateHandsResults,
                true
            ));
            return panel;
        }

        // Only rows with NetBB set go into any total. This is why the later NetBB!.Value reads on
        // eligible rows cannot see null.
        var eligible = rows.Where(h => h.NetBB.HasValue).ToList();
        // Returning here keeps eligible.Count above zero, so every later division by it is safe.
        if (eligible.Count == 0)
        {
            panel.Children.Add(Text(
                "No se pudieron reconciliar los pozos de esta muestra.",
                16,
                "#E9B285"
            ));
            return panel;
        }

        int candidates = eligible.Count(h => h.EVCandidate);
        int computed = eligible.Count(h => h.EVComputed);
        // Candidate all-ins minus adjusted ones gives the unadjusted count. When it is above zero,
        // the tile labels and the note switch to the "PARCIAL" wording.
        int partial = candidates - computed;
        decimal won = eligible.Sum(h => h.NetBB!.Value);
        // Each hand adds its adjusted value if it has one, and otherwise its real result. For
        // example, NetBB -100 with AdjustedBB 40 adds 40, while NetBB 10 with no adjustment adds
        // 10, so the EV total here is 50.
        decimal ev = eligible.Sum(h => h.AdjustedBB ?? h.NetBB!.Value);
        UniformGrid summary = new()
        {
            Columns = 4,
            Margin = new Thickness(0, 0, 0, 18)
        };
        // Four tiles: real total, real BB/100, EV total and EV BB/100. BB/100 is total × 100 /
        // hands, so 25 BB over 500 hands gives 5. Each per-100 tile is coloured by the sign of its
        // total, which matches because the hand count is positive.
        foreach (var item in new[]
        {
            ("GANADO", BB(won) + " BB", HandSignedColor((double)won)),
            ("BB/100", BB(won * 100 / eligible.Count), HandSignedColor((double)won)),
            (
                partial > 0 ? "ALL-IN EV · PARCIAL*" : "ALL-IN EV · ESTIMADO",
                BB(ev) + " BB",
                HandSignedColor((double)ev)
            ),
            (
                partial > 0 ? "EV BB/100 · PARCIAL*" : "EV BB/100 · ESTIMADO",
                BB(ev * 100 / eligible.Count),
                HandSignedColor((double)ev)
            )
        })
        {
            StackPanel h = new();
            h.Children.Add(Text(item.Item1, 10, "#A9A4B5", true));
            var value = Text(item.Item2, 24, item.Item3, true);
            value.Margin = new Thickness(0, 12, 0, 0);
            h.Children.Add(value);

            summary.Children.Add(new Border
            {
                Child = h,
                Background = B("#1B2130"),
                BorderBrush = B("#343649"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18),
                Margin = new Thickness(0, 0, 10, 0)
            });
        }
        panel.Children.Add(summary);
        // Adds the per-hand simulation errors in quadrature, widens the result to a 95% band with
        // 1.96, and scales it to BB/100. For example, 400 hands each with error 0.5 give sqrt(400
        // × 0.25) = 10, then 19.6, then 19.6 × 100 / 400 = 4.9.
        double look = 1.96 * Math.Sqrt(
            eligible.Sum(h => h.EVErrorBB * h.EVErrorBB)
        ) * 100 / eligible.Count;
        // The tooltip string set here is read again later as the text of the method expander.
        // Editing it therefore changes both places.
        var evNote = new TextBlock
        {
            Text =
                HandN(computed) + " / " + HandN(candidates) +
                " all-ins ajustados · " + HandN(partial) +
                " sin ajustar" +
                (partial > 0
                    ? " · * EV parcial: conserva el resultado real en esos casos."
                    : " · Preflop estimado; flop y turn exactos."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = B("#B3ACBF"),
            Margin = new Thickness(0, 0, 0, 14),
            ToolTip =
                $"Preflop: {HandN(50000)} simulaciones por mano. Flop/turn: enumeración exacta. " +
                $"Error de simulación aprox. ±{look.ToString("0.00", HandCulture)} BB/100 (95%).",
        };
        panel.Children.Add(evNote);
        // The chart is given only the eligible rows, matching the totals above.
        panel.Children.Add(BuildHandProfitChart(eligible));
        if (eligible.Count != rows.Count)
        {
            panel.Children.Add(Text(
                HandN(rows.Count - eligible.Count) +
                " manos sin resultado reconciliado: no se incluyen en el gráfico ni en BB/100.",
                12,
                "#E9B285"
            ));
        }
        panel.Children.Add(Text("Resultados por posición", 19, "#E6DCF6", true));
        StackPanel table = new()
        {
            Margin = new Thickness(0, 12, 0, 0)
        };
        // The header row goes through the same builder as the data rows, so its column widths line
        // up with theirs.
        table.Children.Add(HandPositionResultRow(
            "Posición",
            "Manos",
            "Ganado · BB",
            "BB/100",
            "EV BB/100*",
            "Ajustados / all-ins",
            true
        ));
        // Only these seven position labels get rows. Eligible hands with any other Position value
        // still count in the TOTAL row but in no position row.
        foreach (string pos in new[] { "EP", "MP", "HJ", "CO", "BTN", "SB", "BB" })
        {
            var subset = eligible.Where(h => h.Position == pos).ToList();
            int n = subset.Count;
            // A position with no hands shows "—" instead of dividing by zero. Its coverage column
            // still reads "0 / 0".
            table.Children.Add(HandPositionResultRow(
                pos,
                HandN(n),
                n > 0 ? BB(subset.Sum(h => h.NetBB!.Value)) : "—",
                n > 0 ? BB(subset.Sum(h => h.NetBB!.Value) * 100 / n) : "—",
                n > 0 ? BB(subset.Sum(h => h.AdjustedBB ?? h.NetBB!.Value) * 100 / n) : "—",
                subset.Count(h => h.EVComputed) + " / " +
                    subset.Count(h => h.EVCandidate),
                false
            ));
        }
        // The TOTAL row reuses the overall sums, so it is not recomputed from the position rows.
        table.Children.Add(new Border
        {
            Child = HandPositionResultRow(
                "TOTAL",
                HandN(eligible.Count),
                BB(won),
                BB(won * 100 / eligible.Count),
                BB(ev * 100 / eligible.Count),
                computed + " / " + candidates,
                false
            ),
            Background = B("#292338"),
            BorderBrush = B("#5C4872"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(0, 0, 8, 8),
            Margin = new Thickness(0, 8, 0, 0)
        });
        panel.Children.Add(new Border
        {
            Child = table,
            Background = B("#191E2A"),
            BorderBrush = B("#333346"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(14)
        });
        var method = new Expander
        {
            Header = "* Qué mide el EV y qué casos quedan sin ajustar",
            Margin = new Thickness(0, 12, 0, 14)
        };
        StackPanel methodPanel = new();
        methodPanel.Children.Add(new TextBlock
        {
            Text =
                "Es all-in equity ajustada en fichas/BB, no dinero, ICM ni EV de cada decisión. " +
                "Incluye antes, ciegas, aportes, devoluciones y pozos laterales. Fuera de los " +
                "all-ins elegibles, la línea EV conserva el resultado real. Las estimaciones " +
                "preflop son reproducibles y tienen incertidumbre de simulación. No se ajustan " +
                "manos con decisiones en calles posteriores al primer all-in, cartas desconocidas " +
                "o deducciones no compatibles. La cobertura se muestra arriba y por posición.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = B("#A9A1B9"),
            Margin = new Thickness(0, 12, 0, 12)
        });
        methodPanel.Children.Add(new TextBlock
        {
            Text = evNote.ToolTip?.ToString(),
            TextWrapping = TextWrapping.Wrap,
            Foreground = B("#B3ACBF"),
            Margin = new Thickness(0, 0, 0, 12)
        });
        // Lists the candidate all-ins that were not adjusted, grouped by ProfitNote. Each line
        // shows how many hands share that note.
        foreach (var group in eligible
            .Where(h => h.EVCandidate && !h.EVComputed)
            .GroupBy(h => h.ProfitNote))
        {
            methodPanel.Children.Add(Text(
                HandN(group.Count()) + " · " + group.Key,
                12,
                "#B9AEC8"
            ));
        }
        method.Content = methodPanel;
        panel.Children.Add(method);
        return panel;
    }

    /// <summary>
    /// Lays out one row of six text cells. The proportional column widths are fixed, so every row
    /// built here aligns with every other.
    /// </summary>
    Grid HandPositionResultRow(
        string position,
        string hands,
        string net,
        string bb100,
        string ev,
        string cover,
        bool header
    )
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, header ? 10 : 0) };
        foreach (double star in new[] { 1, 1, 1.4, 1.3, 1.6, 1.7 })
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(star, GridUnitType.Star)
            });

        string[] values = { position, hands, net, bb100, ev, cover };
        for (int i = 0; i < values.Length; i++)
        {
            // Header cells use one muted colour. In data rows, columns 2 to 4 (net, BB/100 and EV)
            // are coloured from their own text. Bold is used for the position name, or for every
            // cell of the row whose position is "TOTAL".
            var cell = Text(
                values[i],
                header ? 11 : 14,
                header ? "#9F97B0" : (i is >= 2 and <= 4 ? HandSignedColor(values[i]) : "#E0D7EC"),
                !header && (i == 0 || position == "TOTAL")
            );
            cell.Margin = new Thickness(9, header ? 0 : 11, 4, header ? 0 : 11);
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// Builds the frequency table for RFI, 3bet and cold call by position, plus a totals row, from
    /// currentHands.
    /// </summary>
    FrameworkElement HandPositionActions()
    {
        StackPanel panel = new();
        panel.Children.Add(Text("Frecuencias por posición", 18, "#E6DCF6", true));
        double[] stars = { 0.8, 1, 1.4, 1.4, 1.4 };
        var header = new Grid { Margin = new Thickness(0, 18, 0, 10) };
        foreach (double star in stars)
            header.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(star, GridUnitType.Star)
            });
        string[] titles = { "POSICIÓN", "MANOS", "RFI", "3BET", "COLD CALL" };
        for (int i = 0; i < titles.Length; i++)
        {
            var h = Text(titles[i], 11, "#9F97B0", true);
            h.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(h, i);
            header.Children.Add(h);
        }
        panel.Children.Add(header);

        string[] positions = { "EP", "MP", "HJ", "CO", "BTN", "SB", "BB" };
        for (int row = 0; row < positions.Length; row++)
        {
            string pos = positions[row];
            var grid = new Grid();
            foreach (double star in stars)
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(star, GridUnitType.Star)
                });
            // No column is set for the name, so it stays in the grid's first column by default.
            var name = Text(pos, 16, "#DCD1ED", true);
            name.VerticalAlignment = VerticalAlignment.Center;
            name.Margin = new Thickness(12, 0, 0, 0);
            grid.Children.Add(name);

            var count = Text(
                HandN(currentHands!.Count(h => h.Position == pos)),
                13,
                "#B8AFC7"
            );
            count.VerticalAlignment = VerticalAlignment.Center;
            count.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(count, 1);
            grid.Children.Add(count);

            string[] actions = { "RFI", "3bet", "ColdCall" };
            for (int col = 0; col < actions.Length; col++)
            {
                // Rates keys have the form action.position, for example "RFI.BTN". A key that is
                // present means the hand had that opportunity, and a true value means the action
                // was taken. The realized and opportunity counts come from those two facts.
                string key = actions[col] + "." + pos;
                int opportunities = currentHands.Count(h => h.Rates.ContainsKey(key));
                int realized = currentHands.Count(h => h.Rates.TryGetValue(key, out bool value) && value);
                StackPanel cellPanel = new();
                cellPanel.Children.Add(Text(HandRate(currentHands, key), 16, "#C2A3FF", true));
                cellPanel.Children.Add(Text(
                    HandN(realized) + " / " + HandN(opportunities),
                    10,
                    "#9F96AE"
                ));
                // Each iteration declares its own pos and key, so each button's click handler
                // inspects its own cell. The label passed to Btn is then replaced by cellPanel as
                // the content.
                var cell = Btn(
                    pos + " · " + actions[col],
                    () => InspectHands(pos + " · " + key, key)
                );
                cell.Content = cellPanel;
                cell.HorizontalAlignment = HorizontalAlignment.Stretch;
                cell.HorizontalContentAlignment = HorizontalAlignment.Left;
                cell.Padding = new Thickness(12, 8, 12, 8);
                cell.Margin = new Thickness(0);
                cell.Background = System.Windows.Media.Brushes.Transparent;
                cell.BorderBrush = System.Windows.Media.Brushes.Transparent;
                cell.ToolTip = "Ver manos · " + key;
                // A cell with no opportunities is disabled, so it cannot open an empty hand list.
                cell.IsEnabled = opportunities > 0;
                Grid.SetColumn(cell, col + 2);
                grid.Children.Add(cell);
            }
            panel.Children.Add(new Border
            {
                Child = grid,
                BorderBrush = B("#303044"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            });
        }
        var totals = new Grid();
        foreach (double star in stars)
            totals.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(star, GridUnitType.Star)
            });
        var totalName = Text("TOTAL", 14, "#E8DDF5", true);
        totalName.Margin = new Thickness(12, 12, 0, 12);
        totals.Children.Add(totalName);
        var totalHands = Text(HandN(currentHands.Count), 13, "#E8DDF5", true);
        totalHands.Margin = new Thickness(12, 12, 0, 12);
        Grid.SetColumn(totalHands, 1);
        totals.Children.Add(totalHands);
        // The totals use keys without a position suffix, so they read their own aggregate entries
        // in Rates rather than summing the per-position keys.
        string[] totalActions = { "RFI", "3bet", "ColdCall" };
        for (int col = 0; col < totalActions.Length; col++)
        {
            string key = totalActions[col];
            int opportunities = currentHands.Count(h => h.Rates.ContainsKey(key));
            int realized = currentHands.Count(h => h.Rates.TryGetValue(key, out bool value) && value);
            StackPanel cell = new()
            {
                Margin = new Thickness(12, 9, 0, 9)
            };
            cell.Children.Add(Text(HandRate(currentHands, key), 16, "#D5BAFF", true));
            cell.Children.Add(Text(
                HandN(realized) + " / " + HandN(opportunities),
                10,
                "#B4A6C7"
            ));
            Grid.SetColumn(cell, col + 2);
            totals.Children.Add(cell);
        }
        panel.Children.Add(new Border
        {
            Child = totals,
            Background = B("#292338"),
            BorderBrush = B("#5C4872"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(0, 0, 8, 8),
            Margin = new Thickness(0, 8, 0, 0)
        });
        return new Border
        {
            Child = panel,
            Padding = new Thickness(18),
            CornerRadius = new CornerRadius(14),
            Background = B("#181E2A"),
            BorderBrush = B("#323348"),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// Wraps a title, a header and one row per stat in a card. The post flag and the title are
    /// passed to both the header and the rows so their columns stay consistent.
    /// </summary>
    FrameworkElement HandStatCard(
        string title,
        IEnumerable<(string Label, string Value)> stats,
        bool post = false
    )
    {
        StackPanel panel = new();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = B("#E3D9F2"),
            Margin = new Thickness(0, 0, 0, 16)
        });
        panel.Children.Add(HandStatHeader(post));
        foreach (var (label, value) in stats)
            panel.Children.Add(HandStatRow(label, value, post, title));
        return new Border
        {
            Child = panel,
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 12, 14),
            CornerRadius = new CornerRadius(14),
            Background = B("#181E2A"),
            BorderBrush = B("#323348"),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// Places the cards in a two-column grid that drops to one column whenever its width falls
    /// below 900 pixels. It starts with two columns until the first size change.
    /// </summary>
    FrameworkElement HandStatCards(params FrameworkElement[] cards)
    {
        UniformGrid grid = new()
        {
            Columns = 2
        };
        foreach (var card in cards)
            grid.Children.Add(card);
        grid.SizeChanged += (_, _) =>
            grid.Columns = grid.ActualWidth < 900 ? 1 : 2;
        return grid;
    }

    /// <summary>
    /// Builds a one-line caption of the current hand filters. Each unset filter falls back to its
    /// "all" wording, and dates are written as day/month/year.
    /// </summary>
    string HandImageFilters() =>
        "Sala: " + (handsRoom.SelectedItem?.ToString() ?? "Todas las salas") +
        " · Período: " + (handsFrom.SelectedDate?.ToString("dd/MM/yyyy") ?? "Inicio") +
        " a " + (handsTo.SelectedDate?.ToString("dd/MM/yyyy") ?? "Última mano") +
        " · Posición: " + (handsPosition.SelectedItem?.ToString() ?? "Todas") +
        " · Stack: " + (handsDepth.SelectedItem?.ToString() ?? "Todos los stacks");
}
