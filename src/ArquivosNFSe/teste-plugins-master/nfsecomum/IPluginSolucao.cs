using System;

namespace nfsecomum
{
    // Contrato entre o integrador e cada plug-in de prefeitura
    public interface IPluginSolucao
    {
        void Versao(ref String versao);
        void RetornaURLs(ref String producao, ref String homologacao);
    }
}
