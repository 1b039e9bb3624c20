// STAND-IN: esta não é a biblioteca PSTBuilder. Substitui-a aqui, onde ela não é servida, com
// exatamente o que Lookback.Core.Export.PstExporter chama. O ficheiro que escreve NÃO é um PST
// verdadeiro: é um zip simples com uma entrada "<pasta>/<n>.eml" por mensagem (a data interna
// fica como data da entrada), que nenhum Outlook abre.
using System.IO.Compression;
using PstBuilder.Messaging;

namespace PstBuilder.Eml
{
    /// <summary>Uma exportação em curso para um ficheiro de saída.</summary>
    public sealed class PstExportSession : IDisposable
    {
        private readonly string _path;
        private readonly FileStream _file;
        private readonly ZipArchive _zip;
        private int _count;
        private bool _completed;

        private PstExportSession(string path, FileStream file)
        {
            _path = path;
            _file = file;
            _zip = new ZipArchive(file, ZipArchiveMode.Create, leaveOpen: true);
        }

        /// <summary>Cria o ficheiro de saída; um ficheiro que já exista não é substituído.</summary>
        public static PstExportSession Create(string path)
        {
            var full = Path.GetFullPath(path);
            return new PstExportSession(full, new FileStream(full, FileMode.CreateNew, FileAccess.ReadWrite));
        }

        /// <summary>Guarda a mensagem (EML em bruto) na pasta <paramref name="folderPath"/>, níveis separados por "/".</summary>
        public void AddEml(string folderPath, byte[] eml, DateTime internalDate)
        {
            if (_completed) throw new InvalidOperationException("A exportação já foi concluída.");
            ArgumentNullException.ThrowIfNull(eml);
            _count++;
            var folder = string.IsNullOrEmpty(folderPath) ? string.Empty : folderPath.TrimEnd('/') + "/";
            var entry = _zip.CreateEntry($"{folder}{_count:D6}.eml", CompressionLevel.Fastest);
            // O zip só guarda datas entre 1980 e 2107.
            if (internalDate.Year is >= 1980 and < 2108) entry.LastWriteTime = internalDate;
            using var s = entry.Open();
            s.Write(eml);
        }

        /// <summary>Fecha o contentor e grava-o no disco.</summary>
        public PstExportResult Complete()
        {
            if (!_completed)
            {
                _zip.Dispose();
                _file.Flush(true);
                _completed = true;
            }
            return new PstExportResult(_path, _count);
        }

        public void Dispose()
        {
            // Sem Complete o contentor fica por fechar: o ficheiro não serve e quem chama apaga-o.
            _file.Dispose();
        }
    }
}

namespace PstBuilder.Messaging
{
    /// <summary>O que ficou escrito: o ficheiro e quantas mensagens leva.</summary>
    public sealed record PstExportResult(string Path, int MessageCount);
}
