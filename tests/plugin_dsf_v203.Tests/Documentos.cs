using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;

namespace plugins.testes
{
    // Documentos do BeltaroDMS dos testes: o lote da amostra do exemplo (copiado como lote.xml), lido como o plug-in o lê
    internal static class Documentos
    {
        public static BeltaroEnviarLoteRpsEnvio Lote(String cnpj)
        {
            // Every occurrence of the sample CNPJ is replaced, so the CNPJ passed selects which
            // prestador complements apply. lote.xml must be in the test output folder.
            String xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "lote.xml")).Replace("11222333000181", cnpj);
            return (BeltaroEnviarLoteRpsEnvio)new XmlSerializer(typeof(BeltaroEnviarLoteRpsEnvio)).Deserialize(new StringReader(new plugin_dsf_v203().RemoverTodosNamespaces(xml)));
        }

        // Tomador no exterior: Uf EX, identificado pelo NIF, exportação (exigibilidade 4) para o país do complemento
        public static BeltaroEnviarLoteRpsEnvio LoteExterior(String cnpj)
        {
            BeltaroEnviarLoteRpsEnvio lote = Lote(cnpj);
            nfsetipos.tcInfDeclaracaoPrestacaoServico declaracao = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            declaracao.Tomador.Endereco.Uf = "EX";
            // The NIF goes in the CpfCnpj item that the conversion reads.
            declaracao.Tomador.IdentificacaoTomador.CpfCnpj.Item = "NIF998877";
            declaracao.Servico.ExigibilidadeISS = 4;
            lote.ComplementoServicos[0].Servico.CodigoPais = "0249";
            return lote;
        }

        // Lote de dois RPS: o segundo, de número 2, é cópia do primeiro
        public static BeltaroEnviarLoteRpsEnvio LoteDeDoisRps(String cnpj)
        {
            BeltaroEnviarLoteRpsEnvio lote = Lote(cnpj);
            // A second read yields an object independent of the first, so renumbering it leaves
            // RPS 1 unchanged.
            nfsetipos.tcDeclaracaoPrestacaoServico segundo = Lote(cnpj).EnviarLoteRpsEnvio.LoteRps.ListaRps[0];
            segundo.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = "2";
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps = new[] { lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0], segundo };
            // QuantidadeRps is kept equal to the length of the list.
            lote.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 2;
            return lote;
        }

        public static String Xml(object documento)
        {
            StringWriter sw = new StringWriter();
            new XmlSerializer(documento.GetType()).Serialize(sw, documento);
            return sw.ToString();
        }
    }
}
