/*
 * Plain fields describing one HTTP exchange; a response keeps a link back to the request it
 * answers.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace syroTra
{
    public class HttpSyroTraRequest
    {
        public string _url;
        public string _requestData;
        public bool _isHttps;
        public Object _context;
    }

    public class HttpSyroTraResponse
    {
        public int _httpStatus;
        public string _contentType;
        public string _responseData;
        /// <summary>
        /// Starts empty rather than null, and as a list it allows repeated header names.
        /// </summary>
        public List<KeyValuePair<string, string>> _headerDataList = new List<KeyValuePair<string, string>>();
        public HttpSyroTraRequest _httpServerRequest;
    }
}
