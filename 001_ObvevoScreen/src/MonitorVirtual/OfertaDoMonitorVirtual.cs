namespace Obvevo.Screen.MonitorVirtual;

/// A regra de quando oferecer o monitor virtual.
public static class OfertaDoMonitorVirtual {
   /// Só em X64 e fora do modo S.
   public static bool PodeCriarNestePc(ArquiteturaDoPc arquitetura, bool modoS) => arquitetura is ArquiteturaDoPc.X64 && !modoS;

   /// E só quando não tem outro monitor.
   public static bool PodeOferecer(bool podeCriarNestePc, bool temOutroMonitor) => podeCriarNestePc && !temOutroMonitor;

   /// <summary>
   /// Order matters: the mark wins only if its device is listed; otherwise any user device, with or
   /// without driver, comes before a leftover mark.
   /// </summary>
   public static EstadoDoMonitorVirtual Estado(
      MarcaDoObvevo? marca,
      IReadOnlyList<DispositivoVdd> vdds) {
      if (marca is not null && vdds.Any(d => MesmaInstancia(d.Instancia, marca.Dispositivo))) return EstadoDoMonitorVirtual.DoObvevo;
      if (vdds.Any(d => d.ComDriver)) return EstadoDoMonitorVirtual.DaPessoa;
      if (vdds.Count > 0) return EstadoDoMonitorVirtual.DaPessoaSemDriver;
      if (marca is not null) return EstadoDoMonitorVirtual.SobraDoObvevo;
      return EstadoDoMonitorVirtual.Ausente;
   }

   /// <summary>
   /// An empty instance never matches, so a blank mark cannot claim a device without an instance.
   /// </summary>
   public static bool MesmaInstancia(string a, string b) =>
      a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

   /// Só o monitor do Obvevo, presente e com driver.
   public static bool PodePrender(MarcaDoObvevo? marca, IReadOnlyList<DispositivoVdd> vdds) => marca is not null &&
      Estado(marca, vdds) == EstadoDoMonitorVirtual.DoObvevo &&
      vdds.Any(d => MesmaInstancia(d.Instancia, marca.Dispositivo) && d.Presente && d.ComDriver);

   /// O modelo do monitor pelo fabricante e produto, ou pela instância quando não tem fabricante.
   public static string ModeloDoMonitor(string fabricante, ushort produto, string instancia) {
      // With manufacturer " abc " and product 0x1A this gives ABC001A.
      if (!string.IsNullOrWhiteSpace(fabricante)) return $"{fabricante.Trim().ToUpperInvariant()}{produto:X4}";
      // instancia é como DISPLAY\MTT1337\1&...: o segundo pedaço é o modelo.
      var partes = instancia?.Split('\\');
      // Null when the instance is missing, has no second part, or does not start with DISPLAY.
      if (partes is not { Length: >= 2 } || !partes[0].Equals("DISPLAY", StringComparison.OrdinalIgnoreCase) || partes[1].Length == 0) return null;
      return partes[1].ToUpperInvariant();
   }

   public static bool EMonitorDoVdd(string modelo) => string.Equals(modelo, ManifestoDoVdd.ModeloDoMonitor, StringComparison.OrdinalIgnoreCase);
}
