/*
 * Edits one layout slot at a time. The selected entry of draftSlots is shown as desktop pixels,
 * and edits are converted back into fractions of that slot's monitor bounds from LayoutBounds. A
 * slot's index in draftSlots is its priority. The priority buttons and the number field both
 * reorder by swapping, and selectedSlot moves with the slot. Each accepted change ends with
 * RenderLayout.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;

public sealed partial class OrbitaWindow
{
    /// <summary>
    /// Builds the inspector with a label above each field and the priority buttons. The expand
    /// toggle switches the layout canvas between 460 and 230 pixels high and redraws it. The final
    /// SyncSlotInspector call fills the fields for the current selection, or hides them when
    /// nothing is selected.
    /// </summary>
    private UIElement BuildSlotInspector()
    {
        slotHeading.Foreground = B("#CDB8E9");
        slotHeading.Text = "Seleccioná un lugar para editar su número y medidas.";
        slotInspector.Children.Add(slotHeading);
        var fields = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
        foreach (var item in new[]
        {
            ("Lugar", slotNumber),
            ("Posición X", slotX),
            ("Posición Y", slotY),
            ("Ancho", slotW),
            ("Alto", slotH)
        })
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 12, 8) };
            stack.Children.Add(Text(item.Item1, 11, "#A99DB7", false));
            item.Item2.Margin = new Thickness(0, 5, 0, 0);
            stack.Children.Add(item.Item2);
            fields.Children.Add(stack);
        }
        slotInspector.Children.Add(fields);
        slotLock.Margin = new Thickness(0, 0, 0, 10);
        slotInspector.Children.Add(slotLock);
        var actions = new WrapPanel();
        actions.Children.Add(Btn("Actualizar lugar", ApplySlotFields));
        actions.Children.Add(Btn("Prioridad anterior", () => MoveSlotPriority(-1)));
        actions.Children.Add(Btn("Prioridad siguiente", () => MoveSlotPriority(1)));
        var expandToggle = new CheckBox { Content = "Ampliar editor", Margin = new Thickness(12, 8, 0, 0) };
        expandToggle.Checked += (_, _) => { layoutCanvas.Height = 460; RenderLayout(); };
        expandToggle.Unchecked += (_, _) => { layoutCanvas.Height = 230; RenderLayout(); };
        actions.Children.Add(expandToggle);
        slotInspector.Children.Add(actions);
        slotInspector.Children.Add(new TextBlock
        {
            Text = "Medidas en píxeles del escritorio. En el modo Reacomodar según el perfil, las mesas activas ocupan los primeros lugares configurados.",
            Foreground = B("#A99DB7"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        });
        SyncSlotInspector();
        return slotInspector;
    }

    private void SyncSlotInspector()
    {
        // Any selectedSlot outside draftSlots counts as no selection: every child except the
        // heading collapses, and the boxes are disabled and emptied.
        bool has = selectedSlot >= 0 && selectedSlot < draftSlots.Count;
        foreach (UIElement child in slotInspector.Children)
        {
            if (!ReferenceEquals(child, slotHeading)) child.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        }
        foreach (TextBox box in new[] { slotNumber, slotX, slotY, slotW, slotH })
            box.IsEnabled = has;
        slotLock.IsEnabled = has;
        if (!has)
        {
            slotHeading.Text = "Seleccioná un lugar para editar su número y medidas.";
            foreach (TextBox box in new[] { slotNumber, slotX, slotY, slotW, slotH }) box.Clear();
            return;
        }
        LayoutSlot slot = draftSlots[selectedSlot];
        // When the slot's monitor is not among the connected screens, it keeps the heading warning
        // and clears and disables the fields, because there are no bounds to convert against.
        if (!System.Windows.Forms.Screen.AllScreens.Any(x => x.DeviceName == slot.Monitor))
        {
            slotHeading.Text = "El lugar usa una pantalla desconectada.";
            foreach (TextBox box in new[] { slotNumber, slotX, slotY, slotW, slotH }) { box.Clear(); box.IsEnabled = false; }
            slotLock.IsEnabled = false;
            return;
        }
        System.Drawing.Rectangle bounds = LayoutBounds(slot.Monitor);
        // The Windows display prefix is replaced by a readable label, so a device name ending in
        // DISPLAY2 reads as Pantalla 2; the number shown is one-based.
        slotHeading.Text = "Lugar " + (selectedSlot + 1) + " · " + slot.Monitor.Replace("\\\\.\\DISPLAY", "Pantalla ");
        slotNumber.Text = (selectedSlot + 1).ToString();
        // Fractions become pixels: on a monitor with Left 1920 and Width 1920, X 0.25 gives 1920 +
        // 480 = 2400, formatted in invariant culture to match the parsing in ApplySlotFields.
        slotX.Text = Math.Round(bounds.Left + slot.X * bounds.Width).ToString(CultureInfo.InvariantCulture);
        slotY.Text = Math.Round(bounds.Top + slot.Y * bounds.Height).ToString(CultureInfo.InvariantCulture);
        slotW.Text = Math.Round(slot.Width * bounds.Width).ToString(CultureInfo.InvariantCulture);
        slotH.Text = Math.Round(slot.Height * bounds.Height).ToString(CultureInfo.InvariantCulture);
        slotLock.IsChecked = slot.LockAspect;
    }

    /// <summary>
    /// Swaps the selected slot with its neighbor at selectedSlot + delta and does nothing at either
    /// end of the list, so the selection stays on the same slot.
    /// </summary>
    private void MoveSlotPriority(int delta)
    {
        if (selectedSlot < 0 || selectedSlot >= draftSlots.Count) return;
        int destination = selectedSlot + delta;
        if (destination < 0 || destination >= draftSlots.Count) return;
        (draftSlots[selectedSlot], draftSlots[destination]) = (draftSlots[destination], draftSlots[selectedSlot]);
        selectedSlot = destination;
        RenderLayout();
    }

    private void ApplySlotFields()
    {
        if (selectedSlot < 0 || selectedSlot >= draftSlots.Count) return;
        LayoutSlot slot = draftSlots[selectedSlot];
        System.Drawing.Rectangle monitor = LayoutBounds(slot.Monitor);
        // The number must lie between 1 and the slot count, and the four measures are parsed in
        // invariant culture; a single IsFinite test on their sum rejects any infinite or NaN
        // value.
        if (!int.TryParse(slotNumber.Text, out int number) || number < 1 || number > draftSlots.Count ||
            !double.TryParse(slotX.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ||
            !double.TryParse(slotY.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double y) ||
            !double.TryParse(slotW.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double width) ||
            !double.TryParse(slotH.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double height) ||
            !double.IsFinite(x + y + width + height))
        {
            CaptureFeedback("Ingresá un número de lugar válido y medidas numéricas."); return;
        }
        // With the lock on, a width more than half a pixel away from the stored one sets the
        // height through SlotHeight; otherwise a changed height sets the width. Example: FrameH
        // 40, Ratio 1.5, FrameW 16 and height 440 give width (440 - 40) × 1.5 + 16 = 616.
        if (slotLock.IsChecked == true)
        {
            if (Math.Abs(width - slot.Width * monitor.Width) > 0.5) height = SlotHeight(slot, width);
            else if (Math.Abs(height - slot.Height * monitor.Height) > 0.5) width = (height - slot.FrameH) * slot.Ratio + slot.FrameW;
        }
        // Sizes must reach the slot's minimums and at least one pixel, and the rectangle must lie
        // inside the monitor; the 0.1 margin on the right and bottom absorbs rounding.
        if (width < Math.Max(1, slot.MinWidth) || height < Math.Max(1, slot.MinHeight) ||
            x < monitor.Left || y < monitor.Top || x + width > monitor.Right + .1 || y + height > monitor.Bottom + .1)
        {
            CaptureFeedback("El lugar debe entrar en la pantalla y respetar el mínimo informado por la sala."); return;
        }
        Rect value = new((x - monitor.Left) / monitor.Width, (y - monitor.Top) / monitor.Height,
            width / monitor.Width, height / monitor.Height);
        // Only slots on the same monitor are compared. Shared edges and slivers up to 2 pixels are
        // accepted; an overlap wider and taller than 2 pixels is refused and the slot stays
        // unchanged.
        if (draftSlots.Where(a => !ReferenceEquals(a, slot) && a.Monitor == slot.Monitor).Any(a =>
        {
            Rect overlap = Rect.Intersect(value, new Rect(a.X, a.Y, a.Width, a.Height));
            return !overlap.IsEmpty && overlap.Width * monitor.Width > 2 && overlap.Height * monitor.Height > 2;
        }))
        {
            CaptureFeedback("La posición se superpone con otro lugar. Ajustá las medidas o la posición."); return;
        }
        slot.X = value.X; slot.Y = value.Y; slot.Width = value.Width; slot.Height = value.Height;
        slot.LockAspect = slotLock.IsChecked == true;
        // The number field is a one-based priority: the slot swaps with whichever slot holds that
        // index, so entering 1 for the third slot moves the former first slot to index 2.
        int destination = number - 1;
        (draftSlots[selectedSlot], draftSlots[destination]) = (draftSlots[destination], draftSlots[selectedSlot]);
        selectedSlot = destination;
        RenderLayout();
    }
}
