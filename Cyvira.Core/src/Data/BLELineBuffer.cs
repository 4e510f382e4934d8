using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using Cyvira.Core.Util;
using InTheHand.Bluetooth;

namespace Cyvira.Core.Data;

/// <summary>
/// Reassembles newline-terminated text lines from notifications spread across several GATT
/// characteristics, treated as ordered slots in the order given to the constructor.
/// </summary>
public class BLELineBuffer : IDisposable {
    public event Action? Reset;

    public string NewLine { get; }

    // Queue of complete, newline-delimited lines parsed from all incoming packets
    private BlockingCollection<string> LineQueue { get; }

    // Incoming packets are just bytes (strings), so can have partial lines embedded in them.
    // This lets us store partial parts between packets
    private string CarryOver { get; set; }
    private string[] Slots { get; set; }

    // Anchor for slot assembly: this is the last slot that was processed (i.e. placed in
    // CarryOver and reset to null)
    // If this is <0, then we shouldn't be looking for contiguous data and must start at the first slot
    private int LastHandledSlot { get; set; }
    private GattCharacteristic[] Characteristics { get; }

    private readonly object Lock = new();

    public BLELineBuffer(GattCharacteristic[] characteristics) {
        if (characteristics.Length < 1) {
            throw new ArgumentException("characteristics must have non-zero length.");
        }

        NewLine = "\r";
        Characteristics = characteristics;
        LineQueue = new();
        CarryOver = "";
        Slots = new string[Characteristics.Length];
        LastHandledSlot = -1;
        foreach (var c in Characteristics) {
            c.CharacteristicValueChanged += Characteristic_CharacteristicValueChanged;
        }
    }

    private void Characteristic_CharacteristicValueChanged(object? sender, GattCharacteristicValueChangedEventArgs e) {
        // Slot is chosen by matching the sender's UUID against the array, so two characteristics
        // with the same UUID would always land in the first one's slot.
        var index = Characteristics.FirstIndexWhere(ch => ch.Uuid.Equals(((GattCharacteristic)sender!).Uuid));
        if (index == -1) {
            return;
        }
        lock (Lock) {
            Slots[index] = Encoding.ASCII.GetString(e.Value);

            // We're looking for contiguous chunk of text, which may span
            // multiple characteristics. Chunk starts from the last carry over,
            // and will gather non-null chunks until it hits an empty one
            var text = CarryOver;
            // Keep track of furthest processed slot also (end of contiguous chunk)
            int? endingIndex = null;
            // Only the run of filled slots directly after the last handled one is joined; a gap
            // stops assembly until the missing slot arrives.
            for (var i = LastHandledSlot + 1; i < Slots.Length; i++) {
                if (Slots[i] == null) {
                    break;
                }
                text += Slots[i];
                endingIndex = i;
            }

            if (text.Contains(NewLine)) {
                foreach (var line in text.Lines(NewLine, true)) {
                    LineQueue.Add(line);
                }

                // Store just that last partial line (after that character). Maybe empty if
                // we have complete lines as data
                CarryOver = text.EndsWith(NewLine) ? "" : text[(text.LastIndexOf(NewLine) + NewLine.Length)..];

                // Set last contiguous chunk as processed and reset all parsed text if we reached
                // an end to the characteristics
                if (endingIndex != null) {
                    LastHandledSlot = (int)endingIndex;
                    // Once the last slot has been consumed the cycle restarts from slot 0 on the
                    // next notification.
                    if (LastHandledSlot == Slots.Length - 1) {
                        RequestReset();
                    }
                }
            }
            // Something's broken, or we're on the last slot but data didn't end with a newline. Flush all.
            else if (endingIndex == Slots.Length - 1) {
                // Flush, continuing anything that's in the carry over
                CarryOver = text;
                // No newline yet, but every slot is filled, so the whole text is carried over and
                // the slots are cleared for the next cycle.
                RequestReset();
            }
        }
    }

    /// <summary>
    /// Clears the slots but keeps CarryOver, so a partial line continues into the next cycle.
    /// </summary>
    private void RequestReset() {
        lock (Lock) {
            Slots = new string[Characteristics.Length];
            LastHandledSlot = -1;
        }
        // Raised outside the lock so handlers do not run while the lock is held.
        Reset?.Invoke();
    }

    
    /// <summary>
    /// Unlike RequestReset this also drops the carry-over and every queued line, and raises no
    /// Reset event.
    /// </summary>
    public void ResetAndFlush() {
        lock (Lock) {
            CarryOver = "";
            Slots = new string[Characteristics.Length];
            LastHandledSlot = -1;
        }

        // You can't Clear() on a BlockingCollection! Nice.
        while (LineQueue.Count > 0) {
            LineQueue.TryTake(out _);
        }
    }

    public string ReadExisting() {
        lock (Lock) {
            // Shows unread text for diagnostics, with a marker where a slot has not arrived yet.
            return CarryOver + string.Join("", Slots.Select(slot => slot ?? "{...pending...}"));
        }
    }

    /// <summary>
    /// Blocks for up to timeout milliseconds and throws TimeoutException rather than returning
    /// null.
    /// </summary>
    public string ReadLine(int timeout) {
        if (LineQueue.TryTake(out var line, timeout)) {
            return line;
        }
        throw new TimeoutException("BLE read line timed out.");
    }

    /// <summary>
    /// Only unsubscribes; lines still queued stay in the queue.
    /// </summary>
    public void Dispose() {
        foreach (var c in Characteristics) {
            c.CharacteristicValueChanged -= Characteristic_CharacteristicValueChanged;
        }
    }
}
