using ClinicManager.Core.Interfaces;
using Microsoft.Extensions.Logging;
using ClinicManager.Core.Time;

namespace ClinicManager.Services.Pos;

/// <summary>
/// Generic Iranian bank POS driver — STX/ETX/FS framed ASCII protocol over a serial/TCP transport.
///
/// This is a *generic* implementation that:
///  - Builds the message frame per a common bank-terminal pattern
///  - Exposes the driver surface (RequestPayment, Refund, Ping, Cancel)
///  - Returns "transaction unconfirmed / check the bank receipt" when it cannot determine outcome
///    — NEVER claims success incorrectly
///
/// Frame layout (what we implement):
///   [STX] [opcode 2-ASCII] [FS] [amount 12-ASCII] [FS] [invoice 8-ASCII] [ETX] [XOR-LRC]
/// </summary>
public class GenericIranianPosDriver : IPosDriver
{
    // One source of truth for every POS user-facing reason a money value is UNCERTAIN.
    public const string UnconfirmedMessage =
        "نتیجه\u200Cی تراکنش معلوم نیست. رسید کارتخوان را ببینید: اگر «موفق» چاپ شده، پرداخت را "
        + "با روش «کارتخوان» و شماره\u200Cی پیگیری رسید ثبت کنید؛ اگر چاپ نشده یا ناموفق است، "
        + "پرداختی ثبت نکنید. دوباره کارت نکشید تا از کسر دوباره مطمئن شوید.";

    protected const byte STX = 0x02;
    protected const byte ETX = 0x03;
    protected const byte FS = 0x1C;
    protected const byte ACK = 0x06;
    protected const byte NAK = 0x15;

    // Operation codes (best guess, refine from spec)
    protected const string OP_SALE = "11";
    protected const string OP_REFUND = "12";
    protected const string OP_PING = "00";
    protected const string OP_CANCEL = "99";

    protected readonly IPosTransport Transport;
    protected readonly ILogger? Logger;

    public virtual string Name => "Generic Iranian";

    public GenericIranianPosDriver(IPosTransport transport, ILogger? logger = null)
    {
        Transport = transport ?? throw new ArgumentNullException(nameof(transport));
        Logger = logger;
    }

    public virtual async Task<PosDriverResult> RequestPaymentAsync(long amountRials, string? invoiceNumber = null, CancellationToken ct = default)
    {
        // Amounts below 1000 rials are refused before any connection, so nothing reaches the
        // terminal.
        if (amountRials < 1000)
        {
            return new PosDriverResult { Success = false, Message = "حداقل مبلغ ۱۰۰۰ ریال است", ErrorCode = "INVALID_AMOUNT" };
        }

        string inv = NormalizeInvoice(invoiceNumber);
        // The amount is zero-padded to 12 ASCII digits, so 25000 becomes "000000025000".
        byte[] request = BuildFramedMessage(OP_SALE, amountRials.ToString().PadLeft(12, '0'), inv);
        Logger?.LogInformation("POS sale request: amount={Amount} invoice={Inv}", amountRials, inv);

        // Connecting has its own try block: a failure here happened before sending, so it is
        // reported as a plain failure that is safe to retry. Failures after sending are reported
        // as unconfirmed.
        try
        {
            if (!Transport.IsConnected)
            {
                await Transport.ConnectAsync(ct);
            }
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "POS connect failed before sale");
            // Connect failure happens BEFORE anything is sent → no money moved → retry is safe.
            return new PosDriverResult
            {
                Success = false,
                Message = "اتصال به کارتخوان برقرار نشد؛ هیچ مبلغی ارسال نشد.",
                ErrorCode = "CONNECT_FAILED",
                AmountRials = amountRials,
                InvoiceNumber = inv,
            };
        }

        try
        {
            // 90 seconds: the customer may need several card-in/password attempts on older bank terminals.
            byte[] response = await Transport.SendAndReceiveFrameAsync(request, ETX, 1, TimeSpan.FromSeconds(90), ct);
            var parsed = ParsePaymentResponse(response, amountRials);
            parsed.InvoiceNumber = inv;
            return parsed;
        }
        catch (TimeoutException ex)
        {
            Logger?.LogWarning(ex, "POS sale timeout");
            return Unconfirmed("TIMEOUT", amountRials, inv, null);
        }
        catch (OperationCanceledException)
        {
            // Sent a frame; outcome unknown.
            return Unconfirmed("USER_CANCELLED", amountRials, inv, null);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "POS sale failed after send");
            return Unconfirmed("TRANSPORT_ERROR", amountRials, inv, null);
        }
    }

    protected static PosDriverResult Unconfirmed(string code, long amountRials, string? invoice, string? raw) => new()
    {
        Success = false,
        Unconfirmed = true,
        Message = UnconfirmedMessage,
        ErrorCode = code,
        AmountRials = amountRials,
        InvoiceNumber = invoice,
        RawResponse = raw,
    };

    /// <summary>Normalizes the invoice number: ASCII digits only, up to 8, left-zero-padded.</summary>
    protected static string NormalizeInvoice(string? invoiceNumber)
    {
        // Only ASCII digits are kept, and longer inputs keep their last 8. "A-123" becomes
        // "00000123", and "1234567890" becomes "34567890".
        string digits = new string((invoiceNumber ?? "").Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0)
        {
            // With no digits at all, a random 8-digit number is used so the frame always carries
            // an invoice field.
            digits = Random.Shared.Next(10_000_000, 99_999_999).ToString();
        }
        digits = digits.PadLeft(8, '0');
        return digits.Length > 8 ? digits[^8..] : digits;
    }

    public virtual async Task<PosDriverResult> RefundAsync(long amountRials, string originalReferenceNumber, CancellationToken ct = default)
    {
        // The reference is padded or trimmed to 8 characters but not filtered to digits.
        string orig = (originalReferenceNumber ?? "").PadLeft(8, '0');
        if (orig.Length > 8)
        {
            orig = orig.Substring(orig.Length - 8);
        }
        byte[] request = BuildFramedMessage(OP_REFUND, amountRials.ToString().PadLeft(12, '0'), orig);
        try
        {
            if (!Transport.IsConnected)
            {
                await Transport.ConnectAsync(ct);
            }
        }
        catch (Exception ex)
        {
            return new PosDriverResult { Success = false, Message = ex.Message, ErrorCode = "REFUND_FAILED", AmountRials = amountRials };
        }
        try
        {
            // Refunds get 60 seconds against the sale's 90.
            byte[] response = await Transport.SendAndReceiveFrameAsync(request, ETX, 1, TimeSpan.FromSeconds(60), ct);
            return ParsePaymentResponse(response, amountRials);
        }
        catch (TimeoutException ex)
        {
            Logger?.LogWarning(ex, "POS refund timeout");
            return Unconfirmed("TIMEOUT", amountRials, orig, null);
        }
        catch (OperationCanceledException)
        {
            return Unconfirmed("USER_CANCELLED", amountRials, orig, null);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "POS refund failed after send");
            return Unconfirmed("TRANSPORT_ERROR", amountRials, orig, null);
        }
    }

    public virtual async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try
        {
            if (!Transport.IsConnected)
            {
                await Transport.ConnectAsync(ct);
            }
            byte[] request = BuildFramedMessage(OP_PING, "000000000000", "00000000");
            byte[] response = await Transport.SendAndReceiveFrameAsync(request, ETX, 1, TimeSpan.FromSeconds(5), ct);
            // Reject unconfirmed/invalid answers outright: a bad transport or a garbled frame must never look healthy.
            if (!TryReadFrame(response, out string[] resp))
            {
                return false;
            }
            // Any readable two-digit status counts as a live terminal, even a bank error code,
            // because ping only tests reachability.
            return resp.Length > 0 && resp[0].Length == 2 && resp[0].All(char.IsAsciiDigit);
        }
        catch
        {
            return false;
        }
    }

    public virtual async Task<bool> CancelAsync(CancellationToken ct = default)
    {
        try
        {
            if (!Transport.IsConnected)
            {
                // With no open connection nothing can be in flight, so this reports success
                // without sending.
                return true; // Nothing to cancel
            }
            byte[] request = BuildFramedMessage(OP_CANCEL, "000000000000", "00000000");
            // Cancel only sends a frame and does not wait for a reply, so true means sent, not
            // acknowledged.
            await Transport.SendAsync(request, ct);
            return true;
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "POS cancel failed");
            return false;
        }
    }

    // ----- internal helpers (overridable per-vendor) -----

    protected virtual byte[] BuildFramedMessage(string opCode, string amount12, string invoice8)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(STX);
        WriteAscii(ms, opCode);
        ms.WriteByte(FS);
        WriteAscii(ms, amount12);
        ms.WriteByte(FS);
        WriteAscii(ms, invoice8);
        ms.WriteByte(ETX);

        // XOR LRC over everything after STX inclusive of ETX
        byte[] bytes = ms.ToArray();
        // The LRC is the XOR of every byte after STX up to and including ETX; STX itself is
        // excluded. TryReadFrame checks replies the same way.
        byte lrc = 0;
        for (int i = 1; i < bytes.Length; i++)
        {
            lrc ^= bytes[i];
        }
        ms.WriteByte(lrc);
        return ms.ToArray();
    }

    protected static void WriteAscii(Stream s, string ascii)
    {
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(ascii);
        s.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Validates a response FRAME before it is allowed to mean money: a full STX..ETX LRC check
    /// (our request LRC covers everything after STX as well). A frame with a bad LRC — or one we
    /// cannot even locate — never produces a success (or even a bank-error) result.
    /// </summary>
    protected static bool TryReadFrame(byte[] response, out string[] fields)
    {
        fields = Array.Empty<string>();
        // A valid frame needs at least STX, one byte, ETX and the LRC.
        if (response.Length < 4 || response[0] != STX)
        {
            return false;
        }
        int etx = Array.IndexOf(response, ETX, 1);
        // The byte after ETX must exist, because it carries the LRC.
        if (etx < 0 || etx + 1 >= response.Length)
        {
            return false;
        }
        byte lrc = 0;
        for (int i = 1; i <= etx; i++)
        {
            lrc ^= response[i];
        }
        if (lrc != response[etx + 1])
        {
            return false;
        }
        // Fields exclude STX, ETX and the LRC.
        fields = SplitOnFs(response[1..etx]);
        return true;
    }

    /// <summary>
    /// Parses a frame (STX + FS-separated ASCII fields + ETX + LRC) into a result.
    ///
    /// Reliability note: a response that is not a valid frame must never be reported as success,
    /// and an approved-looking sale without a transaction trace (no RRN and no reference) is
    /// reported as NOT confirmed.
    /// </summary>
    protected virtual PosDriverResult ParsePaymentResponse(byte[] response, long requestedAmount)
    {
        string raw = System.Text.Encoding.ASCII.GetString(response);
        // A frame we cannot locate/validate proves nothing — including for approved-looking raw text.
        if (!TryReadFrame(response, out string[] fields) || fields.Length == 0 || fields[0].Length != 2)
        {
            return Unconfirmed("UNCONFIRMED_FRAME", requestedAmount, null, raw);
        }

        string status = fields[0];
        // Status "00" is the approval code; it shares its value with the ping opcode.
        if (status == OP_PING)
        {
            // Status "00" means approved: fields[1]=RRN, fields[2]=reference,
            // fields[3]=masked card, fields[4]=terminal id.
            string rrn = fields.Length > 1 ? fields[1].Trim() : "";
            string reference = fields.Length > 2 ? fields[2].Trim() : "";
            // Approval needs an RRN or a reference. Without either, the sale cannot be matched to
            // a bank record, so it stays unconfirmed.
            if (rrn.Length == 0 && reference.Length == 0)
            {
                // Approved-looking frame but NO transaction trace — no money proof → not confirmed.
                return Unconfirmed("UNCONFIRMED_NO_TRACE", requestedAmount, null, raw);
            }
            return new PosDriverResult
            {
                Success = true,
                Message = "پرداخت موفق",
                Rrn = rrn.Length > 0 ? rrn : null,
                ReferenceNumber = reference.Length > 0 ? reference : null,
                MaskedCardNumber = fields.Length > 3 ? MaskCard(fields[3]) : null,
                TerminalId = fields.Length > 4 ? fields[4] : null,
                Timestamp = ClinicClock.Now,
                AmountRials = requestedAmount,
                RawResponse = raw,
            };
        }

        // Any other validated two-digit status is a definite decline from the terminal, not an
        // unknown outcome.
        var (msg, code) = TranslateError(status);
        return new PosDriverResult { Success = false, Message = msg, ErrorCode = code, RawResponse = raw, AmountRials = requestedAmount };
    }

    protected static string[] SplitOnFs(byte[] data)
    {
        var parts = new List<string>();
        var current = new System.Text.StringBuilder();
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] == FS)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            else if (data[i] >= 0x20 && data[i] <= 0x7E)
            {
                current.Append((char)data[i]);
            }
        }
        // A trailing empty field is dropped, so "00" followed by FS yields only ["00"]. Empty
        // fields in the middle are kept, which preserves the field positions.
        if (current.Length > 0)
        {
            parts.Add(current.ToString());
        }
        return parts.ToArray();
    }

    protected static string MaskCard(string card)
    {
        if (string.IsNullOrEmpty(card))
        {
            return card;
        }
        if (card.Length <= 4)
        {
            return new string('*', card.Length);
        }
        // Keep BIN (first 6) + last 4: e.g. 6037997912345678 → "603799******5678"
        if (card.Length < 12)
        {
            // Cards of 5 to 11 characters show only their last 4, because a 6-character prefix
            // would leave too little hidden.
            return new string('*', card.Length - 4) + card.Substring(card.Length - 4);
        }
        // For 16 characters this keeps 6, masks 6 and keeps 4.
        return card.Substring(0, 6) + new string('*', card.Length - 10) + card.Substring(card.Length - 4);
    }

    protected static (string Msg, string Code) TranslateError(string status) => status switch
    {
        "01" => ("کارت نامعتبر", "INVALID_CARD"),
        "02" => ("موجودی کافی نیست", "INSUFFICIENT_FUNDS"),
        "03" => ("رمز اشتباه", "WRONG_PIN"),
        "04" => ("کارت منقضی شده", "EXPIRED_CARD"),
        "05" => ("تراکنش لغو شد", "USER_CANCELLED"),
        "06" => ("ارتباط با بانک قطع است", "BANK_OFFLINE"),
        "07" => ("کارتخوان مشغول است", "TERMINAL_BUSY"),
        "08" => ("سقف مجاز تراکنش گذشت", "OVER_LIMIT"),
        _ => ($"خطای کارتخوان (کد {status})", $"UNKNOWN_{status}"),
    };
}
