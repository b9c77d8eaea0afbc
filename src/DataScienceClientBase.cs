/*
 * Adds request signing for the scoring service on top of the shared HTTP base. Before each request
 * the base class calls OnHttpRequesting, which builds a string from the method, an MD5 of the
 * body, the current UTC date and the URI path. It signs that string with HMAC-SHA1 using the
 * secret and adds the signature and the date as headers. The API ID and secret are checked once in
 * the constructor and kept for every later request.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;

namespace BelriZa
{
    public abstract class DataScienceClientBase : IxteriaClientBase
    {
        private string _APIId;

        public string APIId
        {
            get { return _APIId; }
        }

        private string _APISecret;

        /// <summary>
        /// A null or empty ID or secret throws here, before any request can be made.
        /// </summary>
        protected DataScienceClientBase(string APIId, string APISecret)
        {
            if (string.IsNullOrEmpty(APIId))
            {
                throw new Exception("API ID is required");
            }

            if (string.IsNullOrEmpty(APISecret))
            {
                throw new Exception("API SECRET is required");
            }

            _APIId = APIId;
            _APISecret = APISecret;
        }

        protected override void OnHttpRequesting(ref RESTTypes method,
                                                 ref Uri uri,
                                                 ref Dictionary<string, string> header,
                                                 ref JsonObject requestBody)
        {
            string authKey = "";
            DateTime now = DateTime.UtcNow;
            // Format "R" gives the RFC 1123 form; this one string goes both into the signature and
            // into the Date header, so the two always agree.
            string dateString = now.ToString("R");

            // A null body, or one with no keys, is signed with an empty MD5 field.
            if (requestBody != null && requestBody.Count >= 1)
            {
                authKey = GenerateHeaderAuthKey(method.ToString(),
                                                dateString,
                                                uri.AbsolutePath,
                                                requestBody.ToString());
            }
            else
            {
                authKey = GenerateHeaderAuthKey(method.ToString(),
                                                dateString,
                                                uri.AbsolutePath,
                                                "");
            }

            // Dictionary.Add throws if a caller-supplied header already holds one of these keys.
            header.Add("Date", dateString);
            header.Add("Authorization", authKey);
            header.Add("Connection", "close");
            header.Add("Accept", "application/json");
        }

        protected string GenerateHeaderAuthKey(string method,
                                               string date,
                                               string uriAbsolutePath,
                                               string requestBodyJson)
        {
            // The result looks like "IXTERIA <id>:<28-char Base64>", because HMAC-SHA1 yields 20
            // bytes.
            string authKeyPrefix = "IXTERIA " + this._APIId + ":";

            string contentMd5 = "";
            if (!string.IsNullOrEmpty(requestBodyJson))
            {
                contentMd5 = GetMd5Hash(requestBodyJson);
            }

            // The string to sign is the four fields joined by newlines; for a GET with no body it
            // is "GET", an empty line, the date, then a path such as "/ClientScore/a1".
            // AbsolutePath excludes the query, so query values are not part of the signature.
            byte[] signature = Encode(method + "\n" +
                                      contentMd5 + "\n" +
                                      date + "\n" +
                                      uriAbsolutePath, this._APISecret);

            return (authKeyPrefix + Convert.ToBase64String(signature));
        }

        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 lowercase hex characters.
        /// </summary>
        private static string GetMd5Hash(string input)
        {
            // Create a new MD5 hasher.
            MD5 md5Hasher = MD5.Create();


            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            //  and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        private static byte[] Encode(string input, string key)
        {
            // The key is read as UTF-8 but the signed text as ASCII, so any non-ASCII character in
            // the text becomes '?' before hashing.
            HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key));

            Stream inputStream = new MemoryStream(Encoding.ASCII.GetBytes(input));
            return hmac.ComputeHash(inputStream);
        }

        protected delegate void IxteriaResponseCallback(Exception ex,
                                                       HttpResponseMessage response,
                                                       string body);
    }
}
