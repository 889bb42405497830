using System;
using Obvevo.Core.Novidades;

namespace Obvevo.Core.Atualizacao;

/// <summary>Um item aceito do appcast: a versão, o sistema mínimo e o instalador assinado.</summary>
public sealed record ItemDoAppcast(VersaoDeMarketing Versao, Version SistemaMinimo, Uri Endereco, long Tamanho, string Assinatura);
