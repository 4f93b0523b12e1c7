using System;
using System.Security.Cryptography.X509Certificates;

namespace nfsecomum
{
    // Contrato entre o integrador e cada plug-in de prefeitura
    public interface IPluginSolucao
    {
        void Versao(ref String versao);
        void RetornaURLs(ref String producao, ref String homologacao);

        // xmlEnvio: o documento do BeltaroDMS; xmlRetorno: a resposta na forma genérica do integrador
        void EnviarLoteRps(String url, X509Certificate2 certificado, String xmlEnvio, ref String xmlRetorno);
        void ConsultarLoteRps(String url, X509Certificate2 certificado, String xmlEnvio, ref String xmlRetorno);
        void ConsultarNfseRps(String url, X509Certificate2 certificado, String xmlEnvio, ref String xmlRetorno);
        void ConsultarNfse(String url, X509Certificate2 certificado, String xmlEnvio, ref String xmlRetorno);
        void CancelarNfse(String url, X509Certificate2 certificado, String xmlEnvio, ref String xmlRetorno);
    }
}
