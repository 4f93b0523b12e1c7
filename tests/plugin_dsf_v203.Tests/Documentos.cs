using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;

namespace plugins.testes
{
    // Documentos do BeltaroDMS dos testes: o lote de lote.xml, lido como o plug-in o lê
    internal static class Documentos
    {
        public static BeltaroEnviarLoteRpsEnvio Lote(String cnpj)
        {
            String xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "lote.xml")).Replace("11111111000111", cnpj);
            return (BeltaroEnviarLoteRpsEnvio)new XmlSerializer(typeof(BeltaroEnviarLoteRpsEnvio)).Deserialize(new StringReader(new plugin_dsf_v203().RemoverTodosNamespaces(xml)));
        }

        public static String Xml(object documento)
        {
            StringWriter sw = new StringWriter();
            new XmlSerializer(documento.GetType()).Serialize(sw, documento);
            return sw.ToString();
        }
    }
}
