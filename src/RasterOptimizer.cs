/*
 * Finds the smallest lossless re-encoding of one image by running a bundled ImageMagick
 * executable. Buscar reads the input's properties, rejects multi-page files (except GIF and WEBP),
 * animated PNGs and float or deep images, and tries jpegtran for JPEGs. It then calls Probar once
 * per target format. Each output must match the original's colorspace, orientation, gamma, listed
 * profiles, pixel signature and, for animations, loop count before Considerar may keep it. The
 * Candidato passed by ref holds the best result so far, and every external command runs through
 * Ejecutar.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

internal static class RasterOptimizer
{
    /// <summary>
    /// Fields by index: 0 format, 1 width, 2 height, 3 depth, 4 colorspace, 5 orientation, 6
    /// profiles, 7 gamma, 8 quantum format. Each frame prints one line, so the line count gives the
    /// frame count, and callers require exactly 9 fields.
    /// </summary>
    private const string Formato = "%m|%w|%h|%z|%[colorspace]|%[orientation]|%[profiles]|%[gamma]|%[quantum:format]\n";
    /// <summary>
    /// The first field of the identify output must appear in this list, or the image is rejected.
    /// </summary>
    private static readonly string[] Formatos = ("AVIF BMP BMP2 BMP3 CUT DCX GIF "
        + "GIF87 HEIC HEIF ICO J2C J2K JP2 JPEG JXL PAM PBM PCX PGM PNG PNM PPM "
        + "QOI RAS SGI SUN TGA TIFF TIFF64 WBMP WEBP XBM XPM").Split(' ');
    /// <summary>
    /// If the input has any profile not in this list, Buscar returns after the JPEG attempts,
    /// because only these profiles are compared byte for byte.
    /// </summary>
    private static readonly string[] Perfiles = { "icc", "exif", "xmp", "iptc" };

    internal sealed class Candidato
    {
        public string Ruta;
        public long Bytes;
        public bool Progresivo;
    }

    /// <summary>
    /// Accepts a dot followed by 1 to 8 lowercase ASCII letters or digits, so ".png" passes and
    /// ".PNG" fails.
    /// </summary>
    public static bool ExtensionValida(string extension)
    {
        return Regex.IsMatch(extension, @"^\.[a-z0-9]{1,8}$",
            RegexOptions.CultureInvariant);
    }

    public static Candidato Buscar(string carpeta, string entrada, long peso, string jpegtran)
    {
        string magick = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "imagemagick", "magick.exe");
        if (!File.Exists(magick)) throw new IOException(
            "Extrae el ZIP completo antes de abrir el compresor.");
        // Commands use only the file name because Ejecutar sets the working directory to carpeta,
        // so the input is expected to be in that folder.
        string archivo = Path.GetFileName(entrada);
        string info = Ejecutar(magick, carpeta, "identify -quiet -format \"" + Formato
            + "\" " + archivo);
        if (string.IsNullOrWhiteSpace(info)) throw new InvalidDataException(
            "La imagen no se pudo leer o supera los límites del motor.");
        string[] todas = info.TrimEnd().Split('\n');
        string[] datos = todas[0].TrimEnd()
            .Split('|');
        if (datos.Length != 9 || Array.IndexOf(Formatos, datos[0]) < 0)
            throw new InvalidDataException("Formato de imagen no compatible.");
        // A multi-frame GIF or WEBP is treated as an animation, and any other multi-frame format
        // is rejected.
        bool animado = datos[0] == "GIF" || datos[0] == "GIF87";
        bool varias = todas.Length > 1;
        if (varias && !animado && datos[0] != "WEBP") throw new InvalidDataException(
            "Se conserva el original: contiene varias imágenes o páginas.");
        if (datos[0] == "PNG" && PngAnimado(entrada))
            throw new InvalidDataException("Se conserva el original: contiene una animación PNG.");
        int profundidad;
        // Rejects the image if the depth cannot be parsed, is above 16, or the quantum format is
        // floating-point.
        if (!int.TryParse(datos[3], out profundidad) || profundidad > 16
            || datos[8] == "floating-point") throw new InvalidDataException(
            "Se conserva el original: su precisión supera la admitida.");
        Candidato mejor = null;
        // Both jpegtran variants are tried, and the progressive one wins a size tie.
        if (datos[0] == "JPEG")
        {
            if (!Compresor.JpegIndividual(entrada)) throw new InvalidDataException(
                "Se conserva el original: JPG con datos anexos o varias imágenes.");
            Considerar(ref mejor, Compresor.CodificarJpeg(jpegtran, carpeta, archivo,
                "secuencial.jpg", false), peso);
            Considerar(ref mejor, Compresor.CodificarJpeg(jpegtran, carpeta, archivo,
                "progresivo.jpg", true), peso, true);
        }
        // Without a pixel signature no output can be verified, so only the JPEG result, if any, is
        // returned.
        string huella = Huella(magick, carpeta, archivo, varias);
        if (huella == null) return mejor;
        // An empty field needs its own branch, since splitting "" yields one empty entry that
        // would fail the list check.
        string[] perfiles = datos[6].Length == 0
            ? new string[0] : datos[6].Split(',');
        foreach (string perfil in perfiles)
            if (Array.IndexOf(Perfiles, perfil) < 0) return mejor;
        string bucles = varias ? Bucles(magick, carpeta, archivo) : null;
        // Multi-frame input is only re-encoded in its own family, GIF or lossless WEBP, and no
        // other format is tried.
        if (varias)
        {
            Probar(ref mejor, magick, carpeta, archivo,
                animado ? "optimizada.gif" : "optimizada.webp",
                animado ? "-coalesce -layers Optimize"
                    : "-coalesce -define webp:lossless=true -define webp:exact=true -quality 100",
                peso, datos, huella, perfiles, true, bucles);
            return mejor;
        }
        Probar(ref mejor, magick, carpeta, archivo, "optimizada.png",
            "-define png:compression-level=9", peso, datos, huella, perfiles, false, null);
        // Lossless WebP is only attempted for inputs of at most 8 bits per channel.
        if (profundidad <= 8) Probar(ref mejor, magick, carpeta, archivo, "optimizada.webp",
            "-define webp:lossless=true -define webp:exact=true -quality 100", peso, datos,
            huella, perfiles, false, null);
        Probar(ref mejor, magick, carpeta, archivo, "optimizada.jxl",
            "-quality 100 -define jxl:effort=5", peso, datos, huella, perfiles, false, null);
        Probar(ref mejor, magick, carpeta, archivo, "optimizada.tif",
            "-compress Zip", peso, datos, huella, perfiles, false, null);
        Probar(ref mejor, magick, carpeta, archivo, "optimizada.avif",
            "-define heic:lossless=true -define heic:chroma=444 -quality 100", peso, datos,
            huella, perfiles, false, null);
        return mejor;
    }

    /// <summary>
    /// Encodes one candidate and discards it at the first failed check, leaving the file on disk
    /// but not selecting it.
    /// </summary>
    private static void Probar(ref Candidato mejor, string motor, string carpeta,
        string entrada, string nombre, string opciones, long peso, string[] info,
        string huella, string[] perfiles, bool animada, string bucles)
    {
        if (Ejecutar(motor, carpeta, entrada + " " + opciones + " " + nombre) == null) return;
        string ruta = Path.Combine(carpeta, nombre);
        // The size check runs first to avoid the cheaper-to-skip verification; with peso 1000 and
        // a current best of 800, an output of 800 bytes is dropped here.
        if (!File.Exists(ruta)
            || new FileInfo(ruta).Length >= (mejor == null ? peso : mejor.Bytes)) return;
        string copia = Ejecutar(motor, carpeta, "identify -quiet -format \"" + Formato
            + "\" " + nombre);
        if (string.IsNullOrWhiteSpace(copia)) return;
        string[] datos = copia.TrimEnd().Split('\n')[0]
            .TrimEnd()
            .Split('|');
        if (datos.Length != 9 || datos[4] != info[4]
            || Orientacion(datos[5]) != Orientacion(info[5])
            || !MismoGamma(info[7], datos[7], info[6])) return;
        foreach (string perfil in perfiles)
            if (!MismoPerfil(motor, carpeta, entrada, nombre, perfil)) return;
        // Includes per-frame delays when animated, so changed timing fails the match.
        if (Huella(motor, carpeta, nombre, animada) != huella) return;
        if (animada && (bucles == null
            || Bucles(motor, carpeta, nombre) != bucles)) return;
        Considerar(ref mejor, ruta, peso);
    }

    /// <summary>
    /// Treats Undefined and TopLeft as the same orientation.
    /// </summary>
    private static string Orientacion(string texto)
    {
        return texto == "Undefined" ? "TopLeft" : texto;
    }

    /// <summary>
    /// With an ICC profile present, gamma is skipped because the profile itself is compared.
    /// Otherwise both values must parse and differ by less than 0.0001, so 0.45455 against 0.454545
    /// passes.
    /// </summary>
    private static bool MismoGamma(string antes, string despues, string perfiles)
    {
        if (Array.IndexOf(perfiles.Split(','), "icc") >= 0) return true;
        double valor1, valor2;
        return double.TryParse(antes, NumberStyles.Float,
                CultureInfo.InvariantCulture, out valor1)
            && double.TryParse(despues, NumberStyles.Float,
                CultureInfo.InvariantCulture, out valor2)
            && Math.Abs(valor1 - valor2) < 0.0001;
    }

    private static bool MismoPerfil(string motor, string carpeta, string entrada,
        string salida, string perfil)
    {
        string original = "original." + perfil;
        string candidato = "candidato." + perfil;
        string ruta1 = Path.Combine(carpeta, original);
        string ruta2 = Path.Combine(carpeta, candidato);
        // Stale files from an earlier call are removed first, so a failed extraction cannot
        // compare an old file.
        File.Delete(ruta1);
        File.Delete(ruta2);
        // Writes the profile of input and output to separate files, and any failure counts as a
        // mismatch.
        bool leido = Ejecutar(motor, carpeta, entrada + " " + perfil + ":" + original) != null
            && Ejecutar(motor, carpeta, salida + " " + perfil + ":" + candidato) != null
            && File.Exists(ruta1) && File.Exists(ruta2);
        if (!leido) return false;
        byte[] antes = File.ReadAllBytes(ruta1), despues = File.ReadAllBytes(ruta2);
        return antes.SequenceEqual(despues);
    }

    /// <summary>
    /// Returns width, height, delay for animations and the pixel signature, one line per frame.
    /// Coalescing makes each frame full-size, and forcing alpha on hashes both images over the same
    /// channels.
    /// </summary>
    private static string Huella(string motor, string carpeta, string nombre, bool animada)
    {
        return Ejecutar(motor, carpeta, nombre + (animada ? " -coalesce" : "")
            + " -alpha on -format \"%w|%h|"
            + (animada ? "%T|" : "") + "%#\n\" info:");
    }

    private static string Bucles(string motor, string carpeta, string nombre)
    {
        string texto = Ejecutar(motor, carpeta, "identify -verbose " + nombre);
        if (texto == null) return null;
        Match repeticiones = Regex.Match(texto, @"(?m)^\s*Iterations:\s*(\d+)");
        // A missing Iterations line maps to a fixed text so two files without one compare equal,
        // while null stays reserved for a failed command.
        return repeticiones.Success ? repeticiones.Groups[1].Value : "sin repetición";
    }

    private static bool PngAnimado(string archivo)
    {
        using (BinaryReader lector = new BinaryReader(File.OpenRead(archivo)))
        {
            // Skips the 8-byte PNG signature. Each chunk then starts with a 4-byte big-endian
            // length and a 4-byte type.
            lector.BaseStream.Position = 8;
            while (lector.BaseStream.Length - lector.BaseStream.Position >= 12)
            {
                uint largo = 0;
                for (int bytes = 0; bytes < 4; bytes++)
                    largo = (largo << 8) | lector.ReadByte();
                string tipo = Encoding.ASCII.GetString(lector.ReadBytes(4));
                // acTL before the first IDAT marks an animated PNG, and reaching IDAT or IEND
                // first means it is not animated.
                if (tipo == "acTL") return true;
                if (tipo == "IDAT" || tipo == "IEND") return false;
                // Skips the chunk data plus its 4-byte CRC.
                lector.BaseStream.Seek(largo + 4, SeekOrigin.Current);
            }
            return false;
        }
    }

    private static void Considerar(ref Candidato mejor, string ruta, long peso,
        bool progresivo = false)
    {
        if (ruta == null) return;
        long bytes = new FileInfo(ruta).Length;
        // Keeps only non-empty files strictly smaller than peso and than the current best. On an
        // equal size only a progressive file replaces it, so sequential 900 followed by
        // progressive 900 keeps the progressive file.
        if (bytes > 0 && bytes < peso && (mejor == null || bytes < mejor.Bytes
            || (bytes == mejor.Bytes && progresivo)))
            mejor = new Candidato { Ruta = ruta, Bytes = bytes, Progresivo = progresivo };
    }

    private static string Ejecutar(string motor, string carpeta, string argumentos)
    {
        ProcessStartInfo inicio = new ProcessStartInfo();
        inicio.FileName = motor;
        inicio.WorkingDirectory = carpeta;
        inicio.UseShellExecute = false;
        inicio.CreateNoWindow = true;
        inicio.RedirectStandardOutput = true;
        inicio.RedirectStandardError = true;
        // The thread and time limits go after the identify subcommand when present; Substring(9)
        // drops the leading "identify ".
        inicio.Arguments = argumentos.StartsWith("identify ", StringComparison.Ordinal)
            ? "identify -limit thread 2 -limit time 55 " + argumentos.Substring(9)
            : "-limit thread 2 -limit time 55 " + argumentos;
        inicio.EnvironmentVariables["MAGICK_CONFIGURE_PATH"] = Path.GetDirectoryName(motor);
        // Temporary files go to the working folder, and configuration is read from the
        // executable's folder.
        inicio.EnvironmentVariables["MAGICK_TEMPORARY_PATH"] = carpeta;
        using (Process proceso = Process.Start(inicio))
        {
            // Both streams are drained asynchronously before waiting, so a full pipe cannot block
            // the process.
            Task<string> salida = proceso.StandardOutput.ReadToEndAsync();
            Task<string> errores = proceso.StandardError.ReadToEndAsync();
            // After 60 seconds the process is killed and treated as a failure.
            if (!proceso.WaitForExit(60000))
            {
                proceso.Kill();
                proceso.WaitForExit();
                return null;
            }
            // Waits for standard error to finish, but its text is discarded; a non-zero exit code
            // alone means failure.
            errores.GetAwaiter().GetResult();
            return proceso.ExitCode == 0 ? salida.GetAwaiter().GetResult() : null;
        }
    }
}
