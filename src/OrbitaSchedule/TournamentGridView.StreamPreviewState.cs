/*
 * Runs a live preview of a stream overlay that cycles between panels on a timer. Each refresh in
 * fmj brings the alternate checkbox in line with the saved settings and restarts the phase clock
 * when timing-related settings change. It then takes the phase from that clock or from a forced
 * override, and rebuilds the preview only when the serialized data or the phase differs from the
 * last refresh. fmk checks and saves the two panel durations, then refreshes. The other methods
 * are handlers that force or clear the phase, open the final table, refresh the grid in OBS or
 * stop the timer.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace OrbitaSchedule;

/// <summary>Panel que alterna resumen y grilla. Tiempos propios de cada panel.</summary>
public partial class TournamentGridView : UserControl
{
    private sealed partial class xl
    {
        // State of one preview window, set by BuildStreamPreview.
        public TournamentGridView fmh;
        public CheckBox alternate;
        public TextBox summaryTime, gridTime;
        public TextBlock notice;
        public Stopwatch clock;
        public string signature, dataKey;
        public int oldPhase;
        public int? forcedPhase;
        public bool syncingOptions;
        public StackPanel host;
        public ScrollViewer scroll;
        public DispatcherTimer timer;

        public void fmj()
        {
            string item;
            int obj;
            bool? isChecked = alternate.IsChecked;
            bool overlayAlternate = fmh.settings.OverlayAlternate;
            // This is true only when the checkbox has a value equal to the setting. An
            // indeterminate (null) checkbox or a mismatch causes a resync.
            bool? num = (isChecked.HasValue ? new bool?(isChecked.GetValueOrDefault() == overlayAlternate) : null);
            bool flag = num.GetValueOrDefault() && num.HasValue;
            if (!flag)
            {
                // fmk does nothing while this flag is set, so any handler that reaches fmk during
                // the assignment neither validates nor saves.
                syncingOptions = true;
                try
                {
                    alternate.IsChecked = fmh.settings.OverlayAlternate;
                }
                finally
                {
                    syncingOptions = false;
                }
            }
            fmh.RequestFxRefresh();
            // The signature covers every setting that affects cycle timing or session choice. Any
            // change restarts the clock, and oldPhase -2 makes the next comparison count as a
            // phase change unless Phase itself returns -2.
            item = $"{fmh.settings.OverlayAlternate}:{fmh.settings.OverlaySummarySeconds}:{fmh.settings.OverlayGridSeconds}:{fmh.settings.CurrentSessionId}:{fmh.settings.FinalTableEnabled}:{fmh.settings.FinalTableSession}";
            if (signature != item)
            {
                signature = item;
                clock.Restart();
                oldPhase = -2;
            }

            int? num2 = forcedPhase;
            // A forced phase wins over the time-based one until fmp clears it.
            obj = ((!num2.HasValue) ? OverlayCycle.Phase(fmh.settings, clock.Elapsed.TotalSeconds) : num2.GetValueOrDefault());
            // Because the current minute is part of the key, the preview also rebuilds whenever
            // the displayed clock text changes.
            string text = JsonSerializer.Serialize(new
            {
                tournaments = fmh.settings.Tournaments,
                fxUpdatedUtc = fmh.settings.FxUpdatedUtc,
                prizes = fmh.settings.FinalTablePrizes,
                finalName = fmh.settings.FinalTableName,
                finalRemaining = fmh.settings.FinalTableRemaining,
                minute = DateTime.Now.ToString("HH:mm")
            });
            if (dataKey != text || obj != oldPhase)
            {
                dataKey = text;
                host.Children.Clear();
                host.Children.Add(fmh.BuildSessionPreview(obj));
                scroll.ScrollToTop();
                oldPhase = obj;
            }

            if (obj == 1)
            {
                // In phase 1 the grid scrolls in proportion to its progress. For example, a
                // ScrollableHeight of 400 and a progress of 0.25 give an offset of 100.
                scroll.ScrollToVerticalOffset(scroll.ScrollableHeight * OverlayCycle.GridProgress(fmh.settings, clock.Elapsed.TotalSeconds));
            }

            // A negative phase leaves manual scrolling available; every other phase hides the
            // scrollbar.
            scroll.VerticalScrollBarVisibility = ((obj < 0) ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden);
        }

        public void fmk()
        {
            if (!syncingOptions)
            {
                // Both values must parse and fall in 1..600. If the first fails, the second is not
                // parsed, so input such as "0" or "abc" only shows the notice.
                if (!int.TryParse(summaryTime.Text, out var result) || result < 1 || result > 600 || !int.TryParse(gridTime.Text, out var result2) || result2 < 1 || result2 > 600)
                {
                    notice.Text = "Ingresá entre 1 y 600 segundos para cada panel y pulsá Aplicar.";
                    notice.Foreground = TournamentGridView.B("#FFADAD");
                }
                else
                {
                    fmh.settings.OverlayAlternate = alternate.IsChecked == true;
                    fmh.settings.OverlaySummarySeconds = result;
                    fmh.settings.OverlayGridSeconds = result2;
                    fmh.Save();
                    notice.Text = "Guardado. En OBS usá la nueva ruta o Actualizar vista en OBS.";
                    notice.Foreground = TournamentGridView.B("#7BD9B4");
                    // Refreshing after saving changes the signature when the timing changed, which
                    // restarts the cycle.
                    this.fmj();
                }
            }
        }

        public void fml(object sender, RoutedEventArgs e)
        {
            fmk();
        }

        public void fmm(object sender, RoutedEventArgs e)
        {
            fmk();
        }

        public void fmn()
        {
            fmh.OpenFinalTable(null);
        }

        public void fmo()
        {
            // This holds phase 2 on every later refresh until fmp runs.
            forcedPhase = 2;
            fmj();
        }

        public void fmp()
        {
            forcedPhase = null;
            // Restarting the clock makes the timed cycle resume from its start.
            clock.Restart();
            fmj();
        }

        public void fmq()
        {
            fmh.Run(new Func<Task>(fmh.RefreshGridObs));
        }

        public void fmr(object sender, EventArgs e)
        {
            fmj();
        }

        public void fms(object sender, EventArgs e)
        {
            timer.Stop();
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct xk
    {
        public DateTime now;
    }
}
