using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Compresor {
	[STAThread]
	static int Main(string[] args) {
		// Exit codes: 0 when a copy was saved, 2 when no smaller candidate was found, 1 when an
		// exception occurred (its message goes to stderr).
		if (args.Length == 3 && args[0] == "--imagen") {
			try { return Optimizar(args[1], args[2]) == null ? 2 : 0; }
			catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
		}
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.Run(new Ventana());
		return 0;
	}

	internal static Resultado Optimizar(string origen, string carpeta) {
		// The engine is looked up under the application's own folder; if it is absent, the
		// IOException is thrown before any temporary folder exists.
		string motor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "motor", "jpegtran.exe");
		if (!File.Exists(motor)) throw new IOException("Extrae el ZIP completo antes de abrir el compresor.");
		// A GUID-named folder per call keeps parallel runs apart; the outer finally deletes it
		// recursively and ignores IO and permission failures.
		string temporal = Path.Combine(Path.GetTempPath(), "CompresorImagenes-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(temporal);
		try {
			string extension = Path.GetExtension(origen).ToLowerInvariant();
			if (!RasterOptimizer.ExtensionValida(extension)) throw new InvalidDataException("Extensión de imagen no compatible.");
			string entrada = Path.Combine(temporal, "entrada" + extension);
			// Only this copy's path is handed to `Buscar`, so the source file is not passed to the
			// optimizer.
			File.Copy(origen, entrada);
			var info = new FileInfo(entrada);

			RasterOptimizer.Candidato candidato = RasterOptimizer.Buscar(temporal, entrada, info.Length, motor);
			if (candidato == null) return null;

			string nombreBase = Path.GetFileNameWithoutExtension(origen) + "-optimizado";
			string extensionSalida = Path.GetExtension(candidato.Ruta);
			string destino = Path.Combine(carpeta, nombreBase + extensionSalida);
			int numero = 2;
			while (File.Exists(destino)) destino = Path.Combine(carpeta, nombreBase + "-" + numero++ + extensionSalida);
			// The result is written under a hidden GUID name and then moved, so the final name
			// appears only once the copy is complete; after a successful move the Delete finds
			// nothing to remove.
			string oculta = Path.Combine(carpeta, "." + Guid.NewGuid().ToString("N") + ".tmp");
			try {
				File.Copy(candidato.Ruta, oculta);
				File.Move(oculta, destino);
			} finally { File.Delete(oculta); }
			return new Resultado { Ruta = destino, Antes = info.Length, Despues = candidato.Bytes, Progresivo = candidato.Progresivo };
		} finally {
			try { Directory.Delete(temporal, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// Returns true only for a file that starts with SOI, has at least one scan, and ends exactly
	/// at EOI. It returns false for trailing bytes, an MPF (multi-picture) APP2 segment, APPn or
	/// COM after the first scan, and a stray SOI or RST outside scan data.
	/// </summary>
	internal static bool JpegIndividual(string archivo) {
		using (var lector = new BufferedStream(File.OpenRead(archivo))) {
			if (lector.ReadByte() != 0xFF || lector.ReadByte() != 0xD8) return false;
			bool comprimida = false, trasEscaneo = false;
			// `comprimida` is true while reading entropy-coded data after SOS, where non-FF bytes
			// are skipped.
			for (;;) {
				int valor = lector.ReadByte();
				if (valor < 0 || (!comprimida && valor != 0xFF)) return false;
				if (valor != 0xFF) continue;
				// Runs of FF fill bytes collapse to the marker byte that follows them.
				do valor = lector.ReadByte(); while (valor == 0xFF);
				// Inside scan data, FF00 is a stuffed byte and FFD0–FFD7 are restart markers, so
				// neither ends the scan.
				if (comprimida && (valor == 0x00 || (valor >= 0xD0 && valor <= 0xD7))) continue;
				if (valor == 0xD9) return comprimida && lector.Position == lector.Length;
				// `valor <= 0` also catches -1 at end of file.
				if (valor <= 0x00 || valor == 0xD8 || (valor >= 0xD0 && valor <= 0xD7)) return false;
				if (trasEscaneo && ((valor >= 0xE0 && valor <= 0xEF) || valor == 0xFE)) return false;
				int alto = lector.ReadByte(), bajo = lector.ReadByte();
				if (bajo < 0) return false;
				int bytes = (alto << 8) + bajo;
				// The segment length counts its own two bytes, e.g. 16 means 14 payload bytes to
				// skip.
				long siguiente = lector.Position + bytes - 2;
				if (bytes < 2 || siguiente > lector.Length) return false;
				if (valor == 0xE2 && bytes >= 6 && lector.ReadByte() == 'M' && lector.ReadByte() == 'P' && lector.ReadByte() == 'F' && lector.ReadByte() == 0) return false;
				lector.Position = siguiente;
				// Only an SOS segment enters scan mode; any other segment requires the next byte
				// to be FF.
				comprimida = valor == 0xDA;
				trasEscaneo |= comprimida;
			}
		}
	}

	/// <summary>
	/// Runs jpegtran with `-optimize` and optional `-progressive`, writing `nombre` into `carpeta`.
	/// On a 60-second timeout it kills the process; that case, a non-zero exit code or a missing
	/// output file returns null.
	/// </summary>
	internal static string CodificarJpeg(string motor, string carpeta, string entrada, string nombre, bool progresivo) {
		var ajustes = new ProcessStartInfo {
			FileName = motor, WorkingDirectory = carpeta, UseShellExecute = false, CreateNoWindow = true,
			Arguments = "-copy all -optimize " + (progresivo ? "-progressive " : "") + "-outfile \"" + nombre + "\" \"" + entrada + "\""
		};
		using (Process proceso = Process.Start(ajustes)) {
			if (!proceso.WaitForExit(60000)) { proceso.Kill(); proceso.WaitForExit(); return null; }
			string destino = Path.Combine(carpeta, nombre);
			return proceso.ExitCode == 0 && File.Exists(destino) ? destino : null;
		}
	}

	internal sealed class Resultado {
		public string Ruta;
		public long Antes;
		public long Despues;
		public bool Progresivo;
	}

	sealed class Ventana : Form {
		readonly Button elegir = new Button { Text = "Elegir imágenes", AutoSize = true };
		readonly TextBox informe = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
		readonly Label estado = new Label { Text = "Selecciona o arrastra imágenes.", AutoSize = true };
		/// <summary>
		/// Set while a batch runs, so new clicks, drops and drag feedback are refused.
		/// </summary>
		bool ocupado;

		public Ventana() {
			Text = "Compresor de imágenes sin pérdida";
			ClientSize = new System.Drawing.Size(680, 390);
			MinimumSize = new System.Drawing.Size(480, 280);
			StartPosition = FormStartPosition.CenterScreen;
			Font = System.Drawing.SystemFonts.MessageBoxFont;
			var maqueta = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 3 };
			maqueta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			maqueta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			maqueta.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			maqueta.Controls.Add(elegir, 0, 0); maqueta.Controls.Add(estado, 0, 1); maqueta.Controls.Add(informe, 0, 2);
			Controls.Add(maqueta);
			elegir.Click += async (sender, args) => {
				using (var dialogo = new OpenFileDialog()) {
					dialogo.Multiselect = true;
					dialogo.Filter = "Imágenes|*.jpg;*.jpeg;*.jpe;*.png;*.apng;*.webp;*.gif;*.bmp;*.tif;*.tiff;*.avif;*.heic;*.heif;*.jxl;*.jp2;*.j2k;*.tga;*.ico;*.qoi;*.pbm;*.pgm;*.ppm;*.pam;*.pnm;*.pcx;*.dcx;*.ras;*.sgi;*.sun;*.wbmp;*.xbm;*.xpm;*.cut|Todos los archivos|*.*";
					if (dialogo.ShowDialog(this) == DialogResult.OK) await Procesar(dialogo.FileNames);
				}
			};
			// Each child control gets the drop handlers too, because the children cover the form's
			// surface.
			foreach (Control zona in new Control[] { this, maqueta, informe, estado }) {
				zona.AllowDrop = true;
				zona.DragEnter += (sender, args) => args.Effect = !ocupado && args.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
				zona.DragDrop += async (sender, args) => {
					string[] fotos = args.Data.GetData(DataFormats.FileDrop) as string[];
					if (fotos != null) await Procesar(fotos);
				};
			}
		}

		/// <summary>
		/// Files are processed one at a time. A failure for one file is written to the report and
		/// the loop moves on to the next.
		/// </summary>
		async Task Procesar(string[] fotos) {
			if (ocupado) return;
			using (var dialogo = new FolderBrowserDialog { Description = "Elige dónde guardar las copias optimizadas" }) {
				if (dialogo.ShowDialog(this) != DialogResult.OK) return;
				string carpeta = dialogo.SelectedPath;
				ocupado = true; elegir.Enabled = false; informe.Clear(); int guardadas = 0;
				try {
					for (int indice = 0; indice < fotos.Length; indice++) {
						estado.Text = string.Format("Procesando {0} de {1}…", indice + 1, fotos.Length);
						string foto = fotos[indice], informeLinea;
						string nombre = Path.GetFileName(foto);
						try {
							Resultado resultado = await Task.Run(() => Optimizar(foto, carpeta));
							// The reduction is 1 − after/before, e.g. 200,000 → 150,000 bytes
							// shows −25.0 %.
							informeLinea = resultado == null ? nombre + " · sin reducción"
								: string.Format("{0} · {1:N0} → {2:N0} bytes · −{3:P1}{4}", Path.GetFileName(resultado.Ruta), resultado.Antes, resultado.Despues, 1.0 - ((double)resultado.Despues / resultado.Antes), resultado.Progresivo ? " · progresivo" : "");
							if (resultado != null) guardadas++;
						} catch (Exception error) { informeLinea = nombre + " · " + error.Message; }
						// If the window closed during the await, the method stops before touching
						// disposed controls.
						if (IsDisposed) return;
						informe.AppendText(informeLinea + Environment.NewLine);
					}
					estado.Text = string.Format("Copias guardadas: {0} de {1}.", guardadas, fotos.Length);
				} finally { ocupado = false; elegir.Enabled = true; }
			}
		}
	}
}
