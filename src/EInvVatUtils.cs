/*
 * Verifies the electronic signatures of an EDocument through the document's own verify calls and
 * reports progress to the console. VerifyDocumentSign first asks IsSignedByServer whether any
 * signature matches the fixed subject checked by IsASSign. If one does, only the first such
 * signature is verified; otherwise every non-matching signature is. A failed verification throws
 * EInvVatVerifySignException with the connector's LastError and code 2, and a document without
 * signatures also throws.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using EInvVatService;

namespace EInvVat
{
    public class EInvVatUtils
    {
        /// <summary>
        /// Returns 0 on success. An unsigned document takes the VerifyAllSigns branch, because
        /// IsSignedByServer returns false for zero signatures, and it throws there.
        /// </summary>
        public static int VerifyDocumentSign(Connector service, EDocument document)
        {
            if (IsSignedByServer(document))
            {
                return VerifyASServerSign(service, document);
            }
            return VerifyAllSigns(service, document);
        }

        /// <summary>
        /// Checks every signature whose subject does not match IsASSign and skips the
        /// server-matching ones. The loop stops at the first failure by throwing.
        /// </summary>
        private static int VerifyAllSigns(Connector service, EDocument document)
        {
            string? documentNumber = document.Document.get_GetXmlNodeAttribute("issuance/general/number");
            int signatureCount = document.GetSignCount;

            if (signatureCount == 0)
            {
                throw new EInvVatVerifySignException("Ошибка: документ №" + documentNumber + " не содержит ЭЦП.");
            }

            for (int index = 0; index < signatureCount; index++)
            {
                if (!IsASSign(document, index))
                {
                    string signer = document.get_GetSignProperty(index, "SIG_SIGNER", 0);
                    Console.WriteLine("\tПроверка подписи выполненной '" + signer + "'");
                    // A nonzero result from VerifySign means the signature failed, and the reason
                    // is taken from the connector's LastError.
                    if (document.get_VerifySign(index, 0) != 0)
                    {
                        throw new EInvVatVerifySignException("Ошибка проверки подписи: " + service.LastError, service.LastError, 2);
                    }
                    Console.WriteLine("\tЭЦП проверена. Дата подписания: " + document.get_GetSignProperty(index, "SIGNDATE", 0));
                }
            }
            return 0;
        }

        private static int VerifyASServerSign(Connector service, EDocument document)
        {
            string? documentNumber = document.Document.get_GetXmlNodeAttribute("issuance/general/number");
            int signatureCount = document.GetSignCount;

            if (signatureCount == 0)
            {
                throw new EInvVatVerifySignException("Ошибка: документ №" + documentNumber + " не содержит ЭЦП.");
            }

            for (int index = 0; index < signatureCount; index++)
            {
                if (IsASSign(document, index))
                {
                    string signer = document.get_GetSignProperty(index, "SIG_SIGNER", 0);
                    Console.WriteLine("\tПроверка подписи выполненной '" + signer + "'");
                    if (document.get_VerifySign(index, 0) != 0)
                    {
                        throw new EInvVatVerifySignException("Ошибка проверки подписи: " + service.LastError, service.LastError, 2);
                    }
                    Console.WriteLine("\tЭЦП проверена. Дата подписания: " + document.get_GetSignProperty(index, "SIGNDATE", 0));
                    // Only the first matching signature is verified. Later ones, and all other
                    // signers, are left unchecked on this path.
                    return 0;
                }
            }
            // Reached only when no signature matches. This cannot happen when called from
            // VerifyDocumentSign, since it checks IsSignedByServer first.
            return 1;
        }

        private static bool IsSignedByServer(EDocument document)
        {
            int signatureCount = document.GetSignCount;

            if (signatureCount == 0)
            {
                return false;
            }

            for (int index = 0; index < signatureCount; index++)
            {
                if (IsASSign(document, index))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares four subject attributes of the signature at position, by X.500 OID: common
        /// name, country, locality and organization. Each is checked against the value at the same
        /// index in the parallel array.
        /// </summary>
        private static bool IsASSign(EDocument document, int position)
        {
            string[] propCode = new string[]
               {
                "2.5.4.3",
                "2.5.4.6",
                "2.5.4.7",
                "2.5.4.10"
               };
            string[] propValue = new string[]
               {
                "Автоматизированный сервис портала АИС УСФ",
                "BY",
                "Минск",
                "МНС РБ"
               };

            for (int i = 0; i < propCode.Length; i++)
            {
                // Exact ordinal match. The first differing attribute returns false, so a signature
                // matches only if all four agree.
                if (!string.Equals(document.get_GetSignProperty(position, propCode[i], 0), propValue[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
