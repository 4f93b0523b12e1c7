// Documentos XML que o ERP (BeltaroDMS) entrega ao integrador, lidos sem namespaces
using System;
using System.Xml.Serialization;
using nfsetipos;

namespace nfsecomum
{
    public partial class BeltaroEnviarLoteRpsEnvio
    {
        /// <summary>
        /// The ABRASF lot embedded in the BeltaroDMS document, read into the generic nfsetipos
        /// types, so its child element names must match those class and field names.
        /// </summary>
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;

        /// <summary>
        /// With XmlElement and no wrapper, each ComplementoServicos element placed directly under
        /// the root becomes one array entry.
        /// </summary>
        [XmlElement("ComplementoServicos")]
        public BeltaroComplementoServicos[] ComplementoServicos;
    }

    // Um por RPS, na ordem da ListaRps
    public partial class BeltaroComplementoServicos
    {
        public BeltaroComplementoServicosServico Servico;
    }

    public partial class BeltaroComplementoServicosServico
    {
        /// <summary>
        /// Held as text here, while tcEndereco.CodigoPais is an int.
        /// </summary>
        public String CodigoPais;
    }

    public partial class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public partial class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public partial class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public partial class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }
}
