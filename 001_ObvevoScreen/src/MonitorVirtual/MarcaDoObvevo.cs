namespace Obvevo.Screen.MonitorVirtual;

/// Marca que a gente escreve no registro quando a gente cria o monitor virtual.
/// Serve pra o Obvevo conseguir apagar só o monitor que ele criou, sem encostar no que a própria pessoa tenha montado à mão.
public sealed record MarcaDoObvevo(
   string Dispositivo,
   string PacotePublicado,
   bool PacoteJaExistia,
   bool ChaveDoVddNossa,
   string Pasta,
   string Versao,
   string App = "") {
   /// <summary>
   /// Registry path where the mark is stored; ValorDoApp names one value under it.
   /// </summary>
   public const string Chave = @"SOFTWARE\Obvevo\MonitorVirtual";
   public const string ValorDoApp = "App";
}
