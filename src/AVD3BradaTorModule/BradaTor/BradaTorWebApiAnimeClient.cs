/*
 * Fetches one anime record by numeric id over HTTP and turns the JSON body into an Anime that
 * keeps only its list of title strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BradaTor
{
    public interface IBradaTorWebApiAnimeClient
    {
        Task<Anime> AnimeAsync(int id, CancellationToken? cancellationToken);
    }

    public class BradaTorWebApiAnimeClient : IBradaTorWebApiAnimeClient
    {
        private readonly string baseUrl;
        private readonly HttpClient httpClient;

        public BradaTorWebApiAnimeClient(string baseUrl, HttpClient httpClient)
        {
            this.baseUrl = baseUrl;
            this.httpClient = httpClient;
        }

        public async Task<Anime> AnimeAsync(int id, CancellationToken? cancellationToken)
        {
            // Trailing slashes are trimmed from the base, so a base ending in '/' still gives
            // base/anime/5 for id 5. A null token becomes CancellationToken.None, so that request
            // cannot be cancelled.
            var json = await httpClient.GetStringAsync(baseUrl.TrimEnd('/') + "/anime/" + id, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
            // If the body is the JSON literal null, this returns null despite the non-nullable
            // return type.
            return JsonConvert.DeserializeObject<Anime>(json)!;
        }
    }

    public class Anime
    {
        /// <summary>
        /// If a title list is absent from the JSON, it stays as this empty list.
        /// </summary>
        public List<AnimeTitle> Titles { get; set; } = new();
    }

    public class AnimeTitle
    {
        public string Title { get; set; } = "";
    }
}
