/*
 * Checks a folder against the expected file list of the virtual display driver package for each
 * architecture, using each file's name, size and SHA-256. Para picks the list for the machine.
 * Conferir compares the folder's files against it and reports the first problem as a
 * ConferenciaDoPacote case.
 */
namespace Obvevo.Screen.MonitorVirtual;

public sealed record ArquivoDoPacote(string Nome, long Tamanho, string Sha256);

/// Os arquivos do pacote do driver publicado com o programa, com tamanho e hash pra conferir.
public static class ManifestoDoVdd {
   public const string Versao = "25.7.23";
   public const string VersaoDoDriver = "11.30.4.434";
   public const string IdDeHardware = @"Root\MttVDD";
   public const string IdDeHardwareAlternativo = @"MttVDD";
   public const string Inf = "MttVDD.inf";
   /// O EDID do driver carrega esse modelo, então é por ele que a gente acha o monitor sem precisar conhecer a instância.
   public const string ModeloDoMonitor = "MTT1337";
   public const string NomeDoMonitor = "VDD by MTT";

   /// <summary>
   /// Any architecture other than X64 and Arm64 gets null. Check for null before handing the list
   /// to Conferir, which loops over it directly.
   /// </summary>
   public static IReadOnlyList<ArquivoDoPacote> Para(ArquiteturaDoPc arquitetura) => arquitetura switch {
      ArquiteturaDoPc.X64 => X64,
      ArquiteturaDoPc.Arm64 => Arm64,
      _ => null
   };

   /// <summary>
   /// Files are checked in list order and the method returns on the first problem, so later files
   /// are not looked at. Size is compared before the hash, so a file with the wrong size is never
   /// read in full.
   /// </summary>
   public static ConferenciaDoPacote Conferir(string pasta, IReadOnlyList<ArquivoDoPacote> arquivos) {
      foreach (var arquivo in arquivos) {
         var caminho = System.IO.Path.Combine(pasta, arquivo.Nome);
         if (!System.IO.File.Exists(caminho)) return new ConferenciaDoPacote.Falta(arquivo.Nome);
         var tamanho = new System.IO.FileInfo(caminho).Length;
         // Diferente holds the expected and found values as text. Here they are sizes written as
         // "N bytes"; below they are hex hashes.
         if (tamanho != arquivo.Tamanho) return new ConferenciaDoPacote.Diferente(arquivo.Nome, $"{arquivo.Tamanho} bytes", $"{tamanho} bytes");
         var sha = Sha256De(caminho);
         // Comparison ignores case, so an uppercase hex hash in the list still matches.
         if (!string.Equals(sha, arquivo.Sha256, StringComparison.OrdinalIgnoreCase)) return new ConferenciaDoPacote.Diferente(arquivo.Nome, arquivo.Sha256, sha);
      }
      return new ConferenciaDoPacote.Ok();
   }

   public static string Sha256De(string caminho) {
      using var stream = System.IO.File.OpenRead(caminho);
      // Gives the 32-byte digest as 64 lowercase hex characters.
      return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
   }

   public static IReadOnlyList<ArquivoDoPacote> X64 { get; } = [
      new("MttVDD.inf", 4132, "550d211fe481e74dfe3f9d724ed78be48b3a9113405965d683d9373e8d672f5d"),
      new("MttVDD.dll", 251640, "c9ca837f57a98fbd43bc416a7f535a95843626e7759eaf85cf0cd7ce334dbb05"),
      new("mttvdd.cat", 13017, "08a0093fc9b2e32b287a6f8a77ca4de0a31830d29fc33d2b13a918dc859468f6")
   ];

   public static IReadOnlyList<ArquivoDoPacote> Arm64 { get; } = [
      new("MttVDD.inf", 4134, "a8b8d1c939ee49bb44b4cc3ef9a820b9943b1dbfa456d5b6880b6f106b51011b"),
      new("MttVDD.dll", 285528, "9bd5429a71f2103309b291c18d97daa5e2d8e1a35794f375ae718f1f1eb27c4f"),
      new("mttvdd.cat", 13304, "9e62dd01de5d80773819e6c92c76dacb175b4632e0d551026975da5f815b5a97")
   ];
}

/// O que a conferência pode achar antes de mexer no registro.
public abstract record ConferenciaDoPacote {
   /// <summary>
   /// A private constructor means only the nested records can derive, so Ok, Falta and Diferente
   /// are the only possible results.
   /// </summary>
   private ConferenciaDoPacote() { }

   public sealed record Ok : ConferenciaDoPacote;
   public sealed record Falta(string Arquivo) : ConferenciaDoPacote;
   public sealed record Diferente(string Arquivo, string Esperado, string Achado) : ConferenciaDoPacote;
}
