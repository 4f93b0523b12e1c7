using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// Complemento do prestador no configurador do integrador: o arquivo ComplementosConfigurador.xml
        /// ao lado do programa, com um Prestador (cnpj) por CNPJ e seus Complemento (nome, valor).
        /// Retorna "" quando o arquivo, o prestador ou o complemento não existe.
        /// </summary>
        public static String BuscaComplementosConfigurador(String cnpj, String nome)
        {
            String arquivo = Path.Combine(AppContext.BaseDirectory, "ComplementosConfigurador.xml");
            if (!File.Exists(arquivo))
                return "";
            XElement complemento = XElement.Load(arquivo).Elements("Prestador")
                .Where(p => (String)p.Attribute("cnpj") == cnpj)
                .Elements("Complemento")
                .FirstOrDefault(c => (String)c.Attribute("nome") == nome);
            return complemento == null ? "" : (String)complemento.Attribute("valor") ?? "";
        }

        /// <summary>
        /// Verdadeiro quando o número da NFS-e da prefeitura é mantido como veio (complemento numeroNotaPrefeitura)
        /// </summary>
        public static bool CarregaParamNumeroNotaPrefeitura(String cnpj)
        {
            return BuscaComplementosConfigurador(cnpj, "numeroNotaPrefeitura").Trim().ToLower().Equals("sim");
        }

        /// <summary>
        /// Número da NFS-e na forma do integrador: ano com 4 dígitos e número com 11 (AAAANNNNNNNNNNN)
        /// </summary>
        public static String retornaNumeroNfse(String numero)
        {
            return DateTime.Now.Year + numero.Trim().PadLeft(11, '0');
        }

        /// <summary>
        /// Tag da InfNfse que leva o XML da NFS-e devolvido pela prefeitura
        /// </summary>
        public static String MontaTagNfseXml(String xml)
        {
            return new XElement("NfseXml", xml).ToString(SaveOptions.DisableFormatting);
        }
    }

    public static class Log
    {
        private static readonly object trava = new object();

        /// <summary>
        /// Acrescenta uma linha datada ao log do integrador (integrador.log ao lado do programa)
        /// </summary>
        public static void WriteLine(String texto)
        {
            lock (trava)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "integrador.log"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + texto + Environment.NewLine);
            }
        }
    }
}
