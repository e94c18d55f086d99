/*
 * Exercises the compressor end to end by launching it under mono as a separate process. Each test
 * instance gets its own temporary folder with a salida subfolder. Inputs are built there with
 * ImageMagick 6, and the run's exit code, output names, sizes and decoded pixels are then checked.
 * Every external program goes through Correr, whose standard error lands in the shared error field
 * for Rechazo and the rejection test to inspect. One test instead calls Compresor.JpegIndividual
 * directly on files assembled byte by byte.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Runs Compresor.exe as its users do, with --imagen, from the test folder, where the build puts
/// it beside motor/ and imagemagick/. The images are made here with Debian's ImageMagick 6.
/// </summary>
public class PruebasCompresor : IDisposable
{
    /// <summary>
    /// Resolved from the test binaries' own folder, so the build must copy the executable there.
    /// </summary>
    static readonly string Programa = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Compresor.exe");
    /// <summary>
    /// A new Guid per instance keeps each test's files apart, since xUnit constructs the class once
    /// per test.
    /// </summary>
    readonly string carpeta = Path.Combine(Path.GetTempPath(), "PruebasCompresor-" + Guid.NewGuid().ToString("N"));
    readonly string salida;
    /// <summary>
    /// Overwritten by every Correr call made through Comprimir or Magick, so it must be read
    /// straight after the run it describes.
    /// </summary>
    string error;

    public PruebasCompresor()
    {
        salida = Path.Combine(carpeta, "salida");
        // CreateDirectory also creates carpeta, because it is the parent of salida.
        Directory.CreateDirectory(salida);
    }

    public void Dispose()
    {
        // Recursive delete removes both inputs and outputs after every test.
        Directory.Delete(carpeta, true);
    }

    [Fact]
    public void JpegObtieneCopiaMenorDeJpegtran()
    {
        Magick("-seed 7 -size 160x120 plasma:fractal -quality 92 foto.jpg");
        // Exit code 0 means a smaller copy was written.
        Assert.Equal(0, Comprimir("foto.jpg"));
        string copia = Path.Combine("salida", "foto-optimizado.jpg");
        Assert.True(Tamano(copia) < Tamano("foto.jpg"));
        // %# is a signature of the decoded pixels, so equality proves the copy is lossless.
        Assert.Equal(Huella("foto.jpg"), Huella(copia));
        // For this image the progressive encoding is the smaller one, so it is the one kept.
        Assert.Equal("JPEG", Identificar("-format %[interlace] " + copia));
    }

    [Fact]
    public void ImagenFijaObtieneRecodificacionSinPerdida()
    {
        // Level 0 leaves the PNG data uncompressed, which gives the program room to produce
        // something smaller.
        Magick("-size 120x90 gradient:red-blue -depth 8 -define png:compression-level=0 dib.png");
        Assert.Equal(0, Comprimir("dib.png"));
        // The output extension is not fixed, so the name is taken from the only file in salida;
        // Assert.Single also proves nothing else was written.
        string copia = Path.Combine("salida", Path.GetFileName(Assert.Single(Directory.GetFiles(salida))));
        Assert.StartsWith(Path.Combine("salida", "dib-optimizado."), copia);
        Assert.True(Tamano(copia) < Tamano("dib.png"));
        Assert.Equal(Huella("dib.png"), Huella(copia));
    }

    [Fact]
    public void GifAnimadoConservaCuadrosPausasYRepeticiones()
    {
        Magick("-loop 3 -delay 20 -size 80x60 xc:red -delay 30 ( -size 80x60 xc:red -fill blue -draw \"rectangle 5,5 30,30\" )"
            + " -delay 40 ( -size 80x60 xc:red -fill blue -draw \"rectangle 5,5 40,30\" ) anim.gif");
        Assert.Equal(0, Comprimir("anim.gif"));
        string copia = Path.Combine("salida", "anim-optimizado.gif");
        Assert.True(Tamano(copia) < Tamano("anim.gif"));
        // Cuadros lists each coalesced frame's delay and signature, so this compares timing and
        // pixels frame by frame.
        Assert.Equal(Cuadros("anim.gif"), Cuadros(copia));
        Assert.Equal("Iterations: 3", Repeticiones("anim.gif"));
        Assert.Equal("Iterations: 3", Repeticiones(copia));
    }

    [Fact]
    public void SinCopiaMenorNoEscribeNada()
    {
        Magick("-size 8x8 xc:black -define png:compression-level=9 minimo.png");
        // A tiny image already at maximum compression leaves nothing to gain, which must give exit
        // code 2 and no output.
        Assert.Equal(2, Comprimir("minimo.png"));
        Assert.Empty(Directory.GetFiles(salida));
    }

    [Fact]
    public void RechazosSalenConUnoYSuMensaje()
    {
        Magick("-seed 7 -size 64x48 plasma:fractal cola.jpg");
        // Appends text after the end of the encoded JPEG.
        File.AppendAllText(Path.Combine(carpeta, "cola.jpg"), "anexo");
        // Two inputs in one TIFF give two pages.
        Magick("-size 40x30 xc:red xc:blue paginas.tif");
        Magick("-size 16x16 gradient: -depth 32 profunda.tif");
        // ImageMagick 6 writes this 16-bit floating-point TIFF but exits 1 over a tag it warns about.
        Correr("convert-im6.q16", "-size 16x16 gradient: -depth 16 -define quantum:format=floating-point flotante.tif", out error);
        Magick("-size 8x8 xc:black minimo.png");
        // An acTL chunk (with a zeroed CRC, which the reader ignores) right after IHDR marks an
        // animated PNG.
        byte[] png = File.ReadAllBytes(Path.Combine(carpeta, "minimo.png"));
        byte[] actl = { 0, 0, 0, 8, (byte)'a', (byte)'c', (byte)'T', (byte)'L', 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0 };
        using (var animada = File.Create(Path.Combine(carpeta, "animada.png")))
        {
            // The acTL bytes are spliced in between the first 33 bytes of the PNG and the rest.
            animada.Write(png, 0, 33);
            animada.Write(actl, 0, actl.Length);
            animada.Write(png, 33, png.Length - 33);
        }
        File.WriteAllText(Path.Combine(carpeta, "texto.txt"), "no es una imagen");
        Directory.CreateDirectory(Path.Combine(carpeta, "suelto"));
        // A lone copy of the executable, without the folders the build places beside it, must
        // refuse with exit 1.
        File.Copy(Programa, Path.Combine(carpeta, "suelto", "Compresor.exe"));

        Rechazo("cola.jpg", "JPG con datos anexos");
        Rechazo("paginas.tif", "varias imágenes o páginas");
        Rechazo("profunda.tif", "precisión supera la admitida");
        Rechazo("flotante.tif", "precisión supera la admitida");
        Rechazo("animada.png", "animación PNG");
        Rechazo("texto.txt", "no se pudo leer");
        // A missing input is reported by naming the file.
        Rechazo("falta.png", "falta.png");
        Assert.Equal(1, Comprimir("minimo.png", Path.Combine(carpeta, "suelto", "Compresor.exe")));
        Assert.Contains("Extrae el ZIP completo", error);
        // None of the rejected inputs may leave anything in salida.
        Assert.Empty(Directory.GetFiles(salida));
    }

    [Fact]
    public void SegundaPasadaNoPisaLaPrimera()
    {
        Magick("-seed 7 -size 96x72 plasma:fractal -quality 92 foto.jpg");
        Assert.Equal(0, Comprimir("foto.jpg"));
        byte[] primera = File.ReadAllBytes(Path.Combine(salida, "foto-optimizado.jpg"));
        // The second run must keep the first copy byte for byte and write an identical one under
        // the -2 suffix.
        Assert.Equal(0, Comprimir("foto.jpg"));
        Assert.Equal(primera, File.ReadAllBytes(Path.Combine(salida, "foto-optimizado.jpg")));
        Assert.Equal(primera, File.ReadAllBytes(Path.Combine(salida, "foto-optimizado-2.jpg")));
    }

    [Fact]
    public void JpegIndividualSoloAceptaUnJpegEntero()
    {
        byte[] soi = { 0xFF, 0xD8 }, eoi = { 0xFF, 0xD9 };
        byte[] app0 = { 0xFF, 0xE0, 0x00, 0x06, (byte)'J', (byte)'F', (byte)'I', (byte)'F' };
        byte[] mpf = { 0xFF, 0xE2, 0x00, 0x06, (byte)'M', (byte)'P', (byte)'F', 0x00 };
        byte[] sos = { 0xFF, 0xDA, 0x00, 0x03, 0x01 };
        // Scan data with a stuffed FF 00 byte and a restart marker, neither of which ends the scan.
        byte[] datos = { 0x12, 0xFF, 0x00, 0x34, 0xFF, 0xD3, 0x56 };
        byte[] app1 = { 0xFF, 0xE1, 0x00, 0x02 }, com = { 0xFF, 0xFE, 0x00, 0x02 };
        byte[] dht = { 0xFF, 0xC4, 0x00, 0x03, 0x00 };

        // Two scans separated by a dht segment, ending exactly at eoi, are accepted.
        Assert.True(JpegIndividual(soi, app0, sos, datos, dht, sos, datos, eoi));
        // A single byte after eoi is enough for rejection, as are the mpf segment here and the
        // app1 or com segments between scans below.
        Assert.False(JpegIndividual(soi, app0, sos, datos, eoi, new byte[] { 0x00 }));
        Assert.False(JpegIndividual(soi, mpf, sos, datos, eoi));
        Assert.False(JpegIndividual(soi, sos, datos, app1, sos, datos, eoi));
        Assert.False(JpegIndividual(soi, sos, datos, com, sos, datos, eoi));
    }

    bool JpegIndividual(params byte[][] partes)
    {
        // Every call overwrites the same prueba.jpg.
        string archivo = Path.Combine(carpeta, "prueba.jpg");
        using (var escritor = File.Create(archivo))
            foreach (byte[] parte in partes) escritor.Write(parte, 0, parte.Length);
        return Compresor.JpegIndividual(archivo);
    }

    void Rechazo(string imagen, string mensaje)
    {
        Assert.Equal(1, Comprimir(imagen));
        Assert.Contains(mensaje, error);
    }

    int Comprimir(string imagen, string programa = null)
    {
        // Only the program path is quoted, so image names must not contain spaces; the relative
        // names resolve against carpeta.
        return Correr("mono", "\"" + (programa ?? Programa) + "\" --imagen " + imagen + " salida", out error);
    }

    void Magick(string argumentos)
    {
        // Requires success; ImageMagick's standard error is kept in error.
        Assert.Equal(0, Correr("convert-im6.q16", argumentos, out error));
    }

    string Identificar(string argumentos)
    {
        string texto;
        // identify prints its result on standard output, hence salidaEstandar.
        Assert.Equal(0, Correr("identify-im6.q16", argumentos, out texto, true));
        return texto;
    }

    string Huella(string archivo)
    {
        return Identificar("-format %# " + archivo);
    }

    string Cuadros(string archivo)
    {
        string texto;
        Assert.Equal(0, Correr("convert-im6.q16", archivo + " -coalesce -format \"%T|%#\\n\" info:", out texto, true));
        return texto;
    }

    string Repeticiones(string archivo)
    {
        // Yields an empty string when the verbose output has no Iterations line.
        return Regex.Match(Identificar("-verbose " + archivo), @"Iterations: \d+").Value;
    }

    long Tamano(string archivo)
    {
        // Relative to carpeta, so paths like salida/x work as well as plain input names.
        return new FileInfo(Path.Combine(carpeta, archivo)).Length;
    }

    /// <summary>
    /// Runs a program in the test folder and returns its exit code, with its standard error (or,
    /// when salidaEstandar is set, its standard output) in texto.
    /// </summary>
    int Correr(string programa, string argumentos, out string texto, bool salidaEstandar = false)
    {
        var inicio = new ProcessStartInfo(programa, argumentos)
        {
            WorkingDirectory = carpeta, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (Process proceso = Process.Start(inicio))
        {
            // Standard output is drained asynchronously while standard error is read
            // synchronously, so neither pipe can fill and block the child.
            var salidaTexto = proceso.StandardOutput.ReadToEndAsync();
            string errores = proceso.StandardError.ReadToEnd();
            proceso.WaitForExit();
            // Result waits for the asynchronous read, so the whole of standard output is returned.
            texto = salidaEstandar ? salidaTexto.Result : errores;
            return proceso.ExitCode;
        }
    }
}
