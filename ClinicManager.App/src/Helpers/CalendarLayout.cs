using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Helpers;

/// <summary>
/// Layout helpers for the clinic reception calendar and timetable.
/// </summary>
public static class CalendarLayout
{
    public const int DefaultStartHour = 8;
    public const int DefaultEndHour = 21;

    /// <summary>
    /// Display label for the <c>RoomId = null</c> lane (treatments with no fixed room).
    /// Centralised so every surface shows the same string.
    /// </summary>
    public const string NoRoomLaneName = "بدون اتاق";

    private const int CellMinutes = 60;

    /// <summary>
    /// The hour extent to show: the 08:00–21:00 default, widened (and never
    /// narrowed) to cover the appointments, so a booking outside ordinary
    /// hours is still drawn inside the scrollable grid. Works in whole hours
    /// — the week grid's cells are one hour each.
    /// </summary>
    public static (int Start, int End) HourWindow(IEnumerable<Appointment> appointments)
    {
        var start = DefaultStartHour;
        var end = DefaultEndHour;
        foreach (var appointment in appointments)
        {
            var first = appointment.StartTime.Hours;
            var totalMinutes = (int)appointment.EndTime.TotalMinutes;
            // An end of exactly e.g. 10:00 belongs to the 09:00 cell.
            var last = totalMinutes % CellMinutes == 0
                ? totalMinutes / CellMinutes - 1
                : totalMinutes / CellMinutes;
            // Clamping keeps the window within 0..23 so every hour maps to a real grid row, even
            // for malformed times.
            start = Math.Min(start, Math.Max(0, first));
            // The start hour also widens the end, so a booking whose computed last cell falls
            // before its start (for example one that ends at or before it starts) still gets its
            // own row.
            end = Math.Max(end, Math.Min(23, first));
            end = Math.Max(end, Math.Min(23, last));
        }

        // Guards the result against End < Start, so callers can always count End - Start + 1 rows.
        return (start, Math.Max(start, end));
    }

    /// <summary>
    /// Therapist lanes for one day: the active roster in its own order, plus
    /// a lane for every therapist who has an appointment that day but is no
    /// longer on the active roster — otherwise such an appointment would
    /// silently disappear from the calendar while still counting in the day
    /// view. Missing lanes are minimal placeholders around the appointment's
    /// own nav snapshot. Shared by the calendar and the timetable so the two
    /// surfaces never disagree.
    /// </summary>
    public static List<Therapist> TherapistLanes(IEnumerable<Therapist> activeTherapists,
        IEnumerable<Appointment> dayAppointments)
    {
        var lanes = activeTherapists.ToList();
        var known = lanes.Select(t => t.Id).ToHashSet();
        // Keying on the Id set means a therapist gets only one placeholder however many
        // appointments they have, and ordering by Id keeps the lane order stable between
        // refreshes.
        foreach (var group in dayAppointments
                     .Where(a => !known.Contains(a.TherapistId))
                     .GroupBy(a => a.TherapistId)
                     .OrderBy(g => g.Key))
        {
            // Takes the first non-null navigation snapshot, because some appointments in the group
            // may not have their Therapist loaded.
            var snapshot = group.Select(a => a.Therapist).FirstOrDefault(t => t != null);
            lanes.Add(new Therapist
            {
                Id = group.Key,
                FirstName = snapshot?.FirstName ?? "درمانگر",
                LastName = snapshot?.LastName ?? "نامشخص",
                Specialty = snapshot?.Specialty,
                Color = snapshot?.Color,
                IsActive = false
            });
        }

        return lanes;
    }

    /// <summary>
    /// Room lanes for one day: the active rooms, a placeholder lane for every
    /// inactive room that still has an appointment, and — when any appointment
    /// has no fixed room (<see cref="Appointment.RoomId"/> == null) — a lane
    /// with key 0 named <see cref="NoRoomLaneName"/>.
    /// </summary>
    public static List<Room> RoomLanes(IEnumerable<Room> activeRooms, IEnumerable<Appointment> dayAppointments)
    {
        var lanes = activeRooms.ToList();
        var known = lanes.Select(r => r.Id).ToHashSet();
        // Materialised once because the sequence is enumerated twice, once for placeholder rooms
        // and once for the no-room check.
        var appointments = dayAppointments.ToList();
        foreach (var group in appointments
                     .Where(a => a.RoomId is > 0 && !known.Contains(a.RoomId.Value))
                     .GroupBy(a => a.RoomId!.Value)
                     .OrderBy(g => g.Key))
        {
            var snapshot = group.Select(a => a.Room).FirstOrDefault(r => r != null);
            lanes.Add(new Room
            {
                Id = group.Key,
                Name = snapshot?.Name ?? "اتاق نامشخص",
                IsActive = false
            });
        }

        // The no-room lane is added last and only when it is needed, so an empty day shows no such
        // lane.
        if (appointments.Any(a => RoomLaneKey(a) == 0))
        {
            // Id 0 doubles as the lane key returned by RoomLaneKey, so no real room may use Id 0.
            lanes.Add(new Room { Id = 0, Name = NoRoomLaneName, IsActive = false });
        }

        return lanes;
    }

    /// <summary>
    /// Room lane key for one appointment (0 = no fixed room).
    /// </summary>
    public static int RoomLaneKey(Appointment appointment) =>
        appointment.RoomId is > 0 ? appointment.RoomId.Value : 0;

    /// <summary>
    /// Put appointments into their grid cells. Appointments that share a
    /// cell are handled as follows:
    ///   • appointments that do not overlap are laid out PROPORTIONALLY
    ///     inside the hour — the 10:30 one starts mid-cell instead of
    ///     stacking on top of the 10:00 one and hiding it;
    ///   • anything that cannot be laid out that way (overlaps, slots
    ///     outside the hour, zero-length slots) falls back to equal
    ///     side-by-side columns.
    /// </summary>
    public static void Place(Grid grid, IReadOnlyList<Placement> placements)
    {
        foreach (var cell in placements.GroupBy(p => (p.Row, p.Column)))
        {
            // TryPlaceProportionally walks slots left to right and rejects any that go backwards,
            // so items must be sorted by start first.
            var items = cell.OrderBy(p => p.Appointment.StartTime).ToList();
            if (TryPlaceProportionally(grid, cell.Key.Row, cell.Key.Column, items))
            {
                continue;
            }

            // One item that could not be placed proportionally (for example one spanning the whole
            // hour) goes straight into the cell without a wrapper grid.
            if (items.Count == 1)
            {
                var single = items[0];
                Grid.SetRow(single.Block, single.Row);
                Grid.SetColumn(single.Block, single.Column);
                grid.Children.Add(single.Block);
            }
            else
            {
                var panel = new Grid();
                for (var i = 0; i < items.Count; i++)
                {
                    panel.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    });
                }

                for (var i = 0; i < items.Count; i++)
                {
                    Grid.SetColumn(items[i].Block, i);
                    panel.Children.Add(items[i].Block);
                }

                Grid.SetRow(panel, cell.Key.Row);
                Grid.SetColumn(panel, cell.Key.Column);
                // Raises the shared panel above the plain cell content so its blocks are not
                // hidden.
                Panel.SetZIndex(panel, 10);
                grid.Children.Add(panel);
            }
        }
    }

    /// <summary>
    /// Minute-proportional layout inside one hour cell. Plans the slot
    /// sub-grid first and only then touches the children (one parent at a
    /// time). Rejects — returning false so the caller falls back — whatever
    /// it cannot show faithfully: a start outside the hour, a piece shorter
    /// than a minute, overlapping pieces, or a single slot that already
    /// spans the whole hour.
    /// </summary>
    private static bool TryPlaceProportionally(Grid grid, int row, int column, List<Placement> items)
    {
        if (items.Count == 0)
        {
            return false;
        }

        // All items share this hour (the grid's hour rows ARE hours).
        var hour = new TimeSpan(items[0].Appointment.StartTime.Hours, 0, 0);

        // Slots within the cell, left → right.
        var slots = new List<(int Offset, int Length, UIElement Block)>();
        var cursor = 0;
        foreach (var item in items)
        {
            var appointment = item.Appointment;
            // Rounding to whole minutes means a difference under 30 seconds counts as zero; the
            // end <= offset check then rejects it.
            var offset = (int)Math.Round((appointment.StartTime - hour).TotalMinutes);
            var end = (int)Math.Round((appointment.EndTime - hour).TotalMinutes);
            if (offset < 0 || offset >= CellMinutes)
            {
                return false; // starts outside this hour
            }

            if (end <= offset)
            {
                return false; // sub-minute / zero duration → cannot render
            }

            // Example: 10:30–11:15 in the 10:00 cell gives an offset of 30 and an end of 75, which
            // is clipped to a length of 30.
            var length = Math.Min(end, CellMinutes) - offset; // clipped at the hour
            // The cursor is the end of the previous slot after clipping, so touching slots (one
            // ending 10:30, the next starting 10:30) are accepted.
            if (offset < cursor)
            {
                return false; // overlaps what is already planned
            }

            slots.Add((offset, length, item.Block));
            cursor = offset + length;
        }

        // A single slot spanning the whole hour gains nothing from a sub-grid.
        if (slots.Count == 1 && slots[0].Offset == 0 && slots[0].Length >= CellMinutes)
        {
            return false;
        }

        var holder = new Grid();
        var holderColumn = 0;
        var placed = new List<(int Column, UIElement Block)>();
        cursor = 0;
        foreach (var (offset, length, block) in slots)
        {
            // Star widths are in minutes, so gap, slot and trailing columns split the cell in
            // proportion; for example slots at 0–20 and 30–60 give widths of 20, 10 and 30.
            if (offset > cursor)
            {
                holder.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(offset - cursor, GridUnitType.Star)
                });
                holderColumn++;
            }

            holder.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(length, GridUnitType.Star)
            });
            placed.Add((holderColumn, block));
            holderColumn++;
            cursor = offset + length;
        }

        // Trailing filler keeps the last slot's width proportional when it ends before the hour.
        if (cursor < CellMinutes)
        {
            holder.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(CellMinutes - cursor, GridUnitType.Star)
            });
        }

        foreach (var (holderCol, block) in placed)
        {
            Grid.SetColumn(block, holderCol);
            holder.Children.Add(block);
        }

        Grid.SetRow(holder, row);
        Grid.SetColumn(holder, column);
        Panel.SetZIndex(holder, 10);
        grid.Children.Add(holder);
        return true;
    }

    /// <summary>One appointment block at its grid cell.</summary>
    public readonly record struct Placement(int Row, int Column, Appointment Appointment, UIElement Block);
}
