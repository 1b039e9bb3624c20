/*
 * Exercises the exporters against the archive built by ExportFixture. EML export is checked both
 * flat and split into per-folder subfolders, with and without a zip file, and also for file-name
 * sanitising. Mbox export is checked for mboxrd quoting and for one file per folder. Internal PST
 * writing is checked, along with the refusal of the Outlook route off Windows and the mapping of
 * MIME parts to Outlook attachments. Several tests interrupt an export with FailAfter or put an
 * existing file in its way, then check that nothing is overwritten and that partial output is
 * gone.
 */
using System.IO.Compression;
using System.Text;
using Lookback.Core.Export;
using MimeKit;
using Xunit;

namespace Lookback.Tests.Export;

public sealed class ExportTests : IDisposable
{
    private readonly ExportFixture _fx = new();

    public void Dispose() => _fx.Dispose();

    /// <summary>
    /// Two INBOX messages share a subject, to force a name collision. The third lives two levels
    /// deep, has ':' and '?' in its subject, and has body lines that start with "From " and
    /// "&gt;From ".
    /// </summary>
    private IReadOnlyList<Lookback.Core.Storage.ArchivedRef> Sample() => _fx.Add(
        ("INBOX", "Fatura", "um"),
        ("INBOX", "Fatura", "dois"),
        ("INBOX/Faturas/2024", "Recibo: março?", "From the start\n>From quoted\nFrom: not quoted"));

    [Fact]
    public void Eml_flat_gives_unique_names_and_never_overwrites()
    {
        var refs = Sample();
        var outDir = Path.Combine(_fx.Dir, "eml");
        Directory.CreateDirectory(outDir);
        // A file already holds the base name of the two "Fatura" messages, so they must take the
        // "(2)" and "(3)" suffixes and leave this file alone.
        var existing = Path.Combine(outDir, "2024-03-01 103000 Fatura.eml");
        File.WriteAllText(existing, "já cá estava");

        var n = EmlExporter.Export(refs, outDir, structured: false, null);

        Assert.Equal(3, n);
        Assert.Equal("já cá estava", File.ReadAllText(existing));
        var files = Directory.GetFiles(outDir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
        // Under ordinal order, " (" sorts before ".", so the suffixed names come first. The ':'
        // and '?' of the third subject have become '_'.
        Assert.Equal(["2024-03-01 103000 Fatura (2).eml", "2024-03-01 103000 Fatura (3).eml",
            "2024-03-01 103000 Fatura.eml", "2024-03-01 103000 Recibo_ março_.eml"], files);
        // files[3] is the "Recibo" message, and its file must hold exactly the bytes the archive
        // stores.
        Assert.Equal(_fx.Store.ReadEml(refs[2].Id), File.ReadAllBytes(Path.Combine(outDir, files[3]!)));
    }

    [Fact]
    public void Eml_structured_puts_each_folder_level_in_a_subfolder()
    {
        var refs = Sample();
        var outDir = Path.Combine(_fx.Dir, "eml");

        Assert.Equal(3, EmlExporter.Export(refs, outDir, structured: true, null));

        // Each level of "INBOX/Faturas/2024" becomes its own directory, and the two INBOX messages
        // stay together.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(outDir, "INBOX")).Length);
        Assert.Single(Directory.GetFiles(Path.Combine(outDir, "INBOX", "Faturas", "2024")));
    }

    /// <summary>
    /// Each case covers one rule: forbidden and control characters become '_', surrounding spaces
    /// and dots are trimmed, a reserved device name gets a '_' prefix, an empty result becomes "sem
    /// nome", and max cuts the length.
    /// </summary>
    [Theory]
    [InlineData("a<b>c:d\"e/f\\g|h?i*j\u0001", 50, "a_b_c_d_e_f_g_h_i_j_")]
    [InlineData("  nome. . ", 50, "nome")]
    [InlineData("CON.eml", 50, "_CON.eml")]
    [InlineData("...", 50, "sem nome")]
    [InlineData("abcdefghij", 4, "abcd")]
    public void Sanitize_gives_a_name_valid_on_windows(string name, int max, string expected)
        => Assert.Equal(expected, EmlExporter.Sanitize(name, max));

    [Fact]
    public void Eml_zip_holds_every_message_with_folders()
    {
        var refs = Sample();
        var zipPath = Path.Combine(_fx.Dir, "out", "mensagens.zip");

        Assert.Equal(3, EmlExporter.ExportZip(refs, zipPath, structured: true, null));

        using var zip = ZipFile.OpenRead(zipPath);
        // Entry names use '/' whatever the platform. Here there is no earlier file, so the
        // suffixes start at "(2)" for the second "Fatura".
        Assert.Equal(["INBOX/2024-03-01 103000 Fatura (2).eml", "INBOX/2024-03-01 103000 Fatura.eml",
            "INBOX/Faturas/2024/2024-03-01 103000 Recibo_ março_.eml"], zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void Eml_zip_failing_midway_leaves_no_zip_and_refuses_an_existing_one()
    {
        var refs = Sample();
        var zipPath = Path.Combine(_fx.Dir, "mensagens.zip");

        // Two messages are handed out before the cancellation, and no half-written zip may remain
        // at the target path.
        Assert.Throws<OperationCanceledException>(() => EmlExporter.ExportZip(ExportFixture.FailAfter(refs, 2), zipPath, false, null));
        Assert.False(File.Exists(zipPath));

        File.WriteAllText(zipPath, "antigo");
        // An existing file at the zip path is refused with IOException rather than replaced.
        Assert.Throws<IOException>(() => EmlExporter.ExportZip(refs, zipPath, false, null));
        Assert.Equal("antigo", File.ReadAllText(zipPath));
    }

    [Fact]
    public void Mbox_of_a_selection_is_mboxrd()
    {
        var refs = Sample();
        using var stream = new MemoryStream();

        // Skip(1) exports the second and third messages only, so the count is 2.
        Assert.Equal(2, MboxExporter.Export(refs.Skip(1), stream, null));

        var text = Encoding.UTF8.GetString(stream.ToArray());
        // The mbox output uses bare LF line endings even though the stored messages were written
        // by MimeKit.
        Assert.DoesNotContain("\r", text);
        // The separator is a blank line followed by "From ", so the split gives exactly one piece
        // per message.
        var messages = text.Split("\n\nFrom ");
        Assert.Equal(2, messages.Length);
        // The separator line carries the sender and a date with the day padded by a space ("Mar
        // 1").
        Assert.StartsWith("From ana@exemplo.pt Fri Mar  1 10:30:00 2024\n", text);
        Assert.StartsWith("ana@exemplo.pt Fri Mar  1 10:30:00 2024\n", messages[1]);
        // mboxrd quoting adds one '>' to "From " and to ">From " lines but leaves "From:" alone.
        // The "\n" is appended so the last body line still ends in a newline after the split.
        Assert.Contains("\n>From the start\n>>From quoted\nFrom: not quoted\n\n", messages[1] + "\n");
        Assert.EndsWith("\n\n", text);
    }

    [Fact]
    public void Mbox_per_folder_writes_one_file_per_folder_with_unique_names()
    {
        // "Lixo" and "lixo" differ only by case, so their file names must differ even on a
        // case-insensitive file system.
        var refs = _fx.Add(("Lixo", "a", "1"), ("lixo", "b", "2"), ("INBOX/Sub", "c", "3"), ("INBOX/Sub", "d", "4"));
        var names = MboxExporter.FileNames(_fx.Store.ListFolders().Select(f => (f.Path, f.Delimiter)));
        Assert.Equal(3, names.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        // The folder delimiter is replaced by '_' in the file name.
        Assert.Equal("INBOX_Sub.mbox", names["INBOX/Sub"]);
        var outDir = Path.Combine(_fx.Dir, "mbox");

        // Four messages go into three files, and the two "INBOX/Sub" messages share one file.
        Assert.Equal(4, MboxExporter.ExportPerFolder(refs, outDir, names, null));

        Assert.Equal(3, Directory.GetFiles(outDir).Length);
        var sub = File.ReadAllText(Path.Combine(outDir, "INBOX_Sub.mbox"));
        Assert.Equal(2, sub.Split("\n\nFrom ").Length);
    }

    [Fact]
    public void Mbox_per_folder_never_overwrites_and_removes_what_it_wrote()
    {
        var refs = _fx.Add(("A", "a", "1"), ("B", "b", "2"));
        // The names come from explicit (path, delimiter) pairs here, without reading them from the
        // store.
        var names = MboxExporter.FileNames([("A", "/"), ("B", "/")]);
        var outDir = Path.Combine(_fx.Dir, "mbox");
        Directory.CreateDirectory(outDir);
        // The file for folder B already exists, so the export must fail on B.
        File.WriteAllText(Path.Combine(outDir, "B.mbox"), "antigo");

        Assert.Throws<IOException>(() => MboxExporter.ExportPerFolder(refs, outDir, names, null));

        // Whatever was written for A before the failure has been removed again, and B's original
        // file is untouched.
        Assert.Equal(["B.mbox"], Directory.GetFiles(outDir).Select(Path.GetFileName));
        Assert.Equal("antigo", File.ReadAllText(Path.Combine(outDir, "B.mbox")));
    }

    [Fact]
    public void Pst_internal_writes_the_file_and_returns_the_count()
    {
        var refs = Sample();
        var pst = Path.Combine(_fx.Dir, "out", "export.pst");

        Assert.Equal(3, PstExporter.ExportInternal(refs, pst));

        Assert.True(new FileInfo(pst).Length > 0);
    }

    [Fact]
    public void Pst_internal_failing_midway_leaves_no_new_file()
    {
        var refs = Sample();
        var pst = Path.Combine(_fx.Dir, "export.pst");
        // A snapshot of the folder taken before the run lets the test check that not even a
        // temporary file is left behind.
        var before = Directory.GetFiles(_fx.Dir).Order(StringComparer.Ordinal).ToArray();

        Assert.Throws<OperationCanceledException>(() => PstExporter.ExportInternal(ExportFixture.FailAfter(refs, 2), pst));

        Assert.Equal(before, Directory.GetFiles(_fx.Dir).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void Pst_via_outlook_is_refused_off_windows()
    {
        // On Windows, Outlook may really exist, so the test returns without checking anything
        // there.
        if (OperatingSystem.IsWindows()) return; // só a resposta fora do Windows é testada aqui
        var refs = Sample();
        var pst = Path.Combine(_fx.Dir, "outlook.pst");

        var info = OutlookDetector.Detect();
        Assert.False(info.Available);
        Assert.Equal("A exportação via Outlook só existe no Windows.", info.Reason);

        // A session can be created even off Windows, and the refusal comes from ExportViaOutlook
        // itself with the same reason text that Detect gives.
        using var session = OutlookSessions.Create();
        var ex = Assert.Throws<PstExportException>(() => PstExporter.ExportViaOutlook(refs, pst, session));
        Assert.Equal(info.Reason, ex.Message);
        Assert.False(File.Exists(pst));
    }

    [Fact]
    public void Outlook_mail_keeps_inline_images_beside_the_attachments()
    {
        var body = new BodyBuilder { HtmlBody = "<p>Olá <img src=\"cid:logo@exemplo\"></p>" };
        // The image is a linked resource with a Content-ID that the HTML refers to, separate from
        // the PDF attachment.
        body.LinkedResources.Add("logo.png", new byte[] { 137, 80, 78, 71 }).ContentId = "logo@exemplo";
        body.Attachments.Add("fatura.pdf", "pdf"u8.ToArray());
        var message = new MimeMessage { Subject = "Com imagem", Body = body.ToMessageBody() };
        using var eml = new MemoryStream();
        message.WriteTo(eml);

        var mail = OutlookMail.FromEml(eml.ToArray(), DateTimeOffset.UnixEpoch);
        // Both parts appear as attachments, and the inline one keeps its Content-ID and bytes, so
        // the HTML reference can still resolve.
        Assert.Equal(["fatura.pdf", "logo.png"], mail.Attachments.Select(a => a.FileName).Order());
        var logo = Assert.Single(mail.Attachments, a => a.FileName == "logo.png");
        Assert.Equal("logo@exemplo", logo.ContentId);
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, logo.Content);
    }
}
