/*
 * Stores a fixed RSA public key as an XML RSAKeyValue string.
 */
namespace IxlaNix
{
    /// <summary>
    /// Публичный ключ проверки подписи списка файлов обновлений (XML RSAKeyValue).
    /// </summary>
    internal static class PublicKey
    {
        /// <summary>
        /// The string holds only the Modulus and Exponent, with no private parameters, so a key
        /// loaded from it can verify signatures but cannot create them.
        /// </summary>
        public const string XML = "<RSAKeyValue><Modulus>wL6ZK6PJOgE5+KmXgnbNwA+5ypA2yv5rwCHXkBTcO++218dRfG56W1xiLpqEBJp1qhxcOn9QCRhiDMj1iP3OfHeJxNm8DbFi1el6+bQFfclvOX+iz7bM412zixUtuoF6MqC8tYCjJ/BAkvOrJRvw3xYnzpGXpzrnm+rAd6okorzIoAxp34TO8Lso/uV0DEUd5AK8qs0A5zbrMeI02vP9jXlcUlhM8wVPY2koDSniQncoowYqgxDERtzWvL3Ykiz3KVgGsA4i+vh5R/BPNVE2/RlQXUdXCQy7I+7cmq+CGTeDH9Z6SV9JBRo/wjiMDjdu0ZnFg4wPh8/5k9SRZ8QsiQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
