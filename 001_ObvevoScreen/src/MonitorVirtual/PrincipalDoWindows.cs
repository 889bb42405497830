using System.Runtime.InteropServices;

namespace Obvevo.Screen.MonitorVirtual;

/// Desloca as posições dos modos de fonte pra que o principal fique em X=Y=0.
internal static class PrincipalDoWindows {
   /// <summary>
   /// The explicit offsets fix the 64-byte size that TamanhoDoModo reports.
   /// </summary>
   [StructLayout(LayoutKind.Explicit, Size = 64)]
   internal struct ModoDoCcd {
      [FieldOffset(0)] public uint TipoDeInfo;
      [FieldOffset(4)] public uint Id;
      [FieldOffset(8)] public uint AdaptadorBaixo;
      [FieldOffset(12)] public int AdaptadorAlto;
      [FieldOffset(16)] public uint Largura;
      [FieldOffset(20)] public uint Altura;
      [FieldOffset(24)] public uint FormatoDoPixel;
      [FieldOffset(28)] public int X;
      [FieldOffset(32)] public int Y;
   }

   public const uint TipoFonte = 1;
   public const uint IndiceInvalido = 0xFFFFFFFF;
   internal static int TamanhoDoModo => Marshal.SizeOf<ModoDoCcd>();

   /// Devolve false se o principal não é um modo de fonte válido ou já está na origem.
   public static bool Deslocar(ModoDoCcd[] modos, uint principal) {
      // The index is checked before the array is read, so an invalid or too large index returns
      // false.
      if (principal == IndiceInvalido || principal >= modos.Length || modos[principal].TipoDeInfo != TipoFonte) return false;
      var dx = modos[principal].X;
      var dy = modos[principal].Y;
      if (dx == 0 && dy == 0) return false;
      // Every source mode shifts by the same amount, so their layout relative to each other stays
      // the same. For example, with the main display at (1920,0) and another at (0,0), they end at
      // (0,0) and (-1920,0).
      for (var i = 0; i < modos.Length; i++) {
         if (modos[i].TipoDeInfo != TipoFonte) continue;
         modos[i].X -= dx;
         modos[i].Y -= dy;
      }
      return true;
   }
}
