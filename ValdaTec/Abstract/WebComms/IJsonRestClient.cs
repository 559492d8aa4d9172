/*
 * JSON REST client contract with a response cache. SendRequest returns a typed HttpResponse, and
 * TResponse must be a class with a parameterless constructor. The invalidation members clear
 * either the whole cache or a single ApiUrl entry.
 */
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.EnzoicApi;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using HttpMethod = System.Net.Http.HttpMethod;

namespace ValdaTec.Abstract.WebComms
{
	public interface IJsonRestClient
	{
		void InvalidateCache();
		void InvalidateCacheItem(ApiUrl apiUrl);

		HttpResponse<TResponse> SendRequest<TResponse>(ApiUrl apiUrl, HttpMethod method, object data, Action<IWebClient> configCallAction, HttpRequestOptions options = null) where TResponse : class, new();
		/// <summary>
		/// This overload takes no HTTP method or body, and its options parameter has a different
		/// name, which matters when callers use named arguments.
		/// </summary>
		HttpResponse<TResponse> SendRequest<TResponse>(ApiUrl apiUrl, Action<IWebClient> configCallAction, HttpRequestOptions httpRequestOptions = null) where TResponse : class, new();
	}
}
