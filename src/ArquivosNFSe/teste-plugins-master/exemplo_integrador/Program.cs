// Exemplo do integrador: cria o plug-in como IPluginSolucao e roda um comando.
//   exemplo_integrador versao
//   exemplo_integrador enviar|consultarlote|consultarrps|consultarfaixa|cancelar ARQUIVO
// ARQUIVO é o documento do BeltaroDMS. O endereço do web service vem da variável de ambiente URL_WEBSERVICE
// (sem ela, o substituto do web service em http://127.0.0.1:8085/); com http não há certificado.
using System;
using System.IO;
using nfsecomum;
using plugins;

namespace exemplo_integrador
{
    public static class Program
    {
        public static int Main(String[] args)
        {
            IPluginSolucao plugin = new plugin_dsf_v203();
            String retorno = "";
            if (args.Length == 1 && args[0] == "versao")
            {
                String producao = "";
                String homologacao = "";
                plugin.Versao(ref retorno);
                plugin.RetornaURLs(ref producao, ref homologacao);
                Console.WriteLine("Versão: " + retorno + "\nProdução: " + producao + "\nHomologação: " + homologacao);
                return 0;
            }

            String url = Environment.GetEnvironmentVariable("URL_WEBSERVICE") ?? "http://127.0.0.1:8085/";
            String xmlEnvio = args.Length == 2 ? File.ReadAllText(args[1]) : "";
            switch (args.Length == 2 ? args[0] : "")
            {
                case "enviar":
                    plugin.EnviarLoteRps(url, null, xmlEnvio, ref retorno);
                    break;
                case "consultarlote":
                    plugin.ConsultarLoteRps(url, null, xmlEnvio, ref retorno);
                    break;
                case "consultarrps":
                    plugin.ConsultarNfseRps(url, null, xmlEnvio, ref retorno);
                    break;
                case "consultarfaixa":
                    plugin.ConsultarNfse(url, null, xmlEnvio, ref retorno);
                    break;
                case "cancelar":
                    plugin.CancelarNfse(url, null, xmlEnvio, ref retorno);
                    break;
                default:
                    Console.Error.WriteLine("uso: exemplo_integrador versao | enviar|consultarlote|consultarrps|consultarfaixa|cancelar ARQUIVO");
                    return 1;
            }
            Console.WriteLine(retorno);
            return 0;
        }
    }
}
