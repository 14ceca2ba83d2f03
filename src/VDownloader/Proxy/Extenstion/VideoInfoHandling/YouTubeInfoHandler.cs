/*
 * Supplies YouTube-specific patterns, analyzer, normalizer and URL comparer to the video-info base
 * class and parses fetched watch pages. ParsePageData finds the fmt_url_map player parameter,
 * turns each comma-separated entry into a mirror ResourceLocation, records each mirror's
 * normalized URL against the page URL in videoURLMap, and hands mirrors and title to SetCacheItem.
 * YouTubeURLComparer treats video URLs as equal when host and the signature, id and expire query
 * values agree.
 */
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using VD.Core;
using VD.Core.Video;
using System;
using VD.Core.Video.Impl;
using VDownloader.Proxy.Extension;
using VDownloader.Proxy.Utils;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace VDownloader.Proxy.Extenstion.VideoInfoHandling
{
    public class YouTubeInfoHandler : InfoSitesHandler
    {
        private const string INFO_URL_EXP = @"(\S*[mM][yY][sS][pP][aA][cC][eE].[cC][oO][mM][\S]*[gG][eE][tT][_][vV][iI][dD][eE][oO][_][iI][nN][fF][oO])";
        /// <summary>
        /// Each match is a run of "name": "value", pairs, with the name captured as param and the
        /// quoted text as value.
        /// </summary>
        private const string PLAYER_PARAMS_EXP = "(?<playerOptions>\\\"(?<param>[\\w\\S]*)\\\":\\s*\\\"(?<value>[\\w\\S\\\"]*)\\\",)*";

        public YouTubeInfoHandler(ICache cacheManager)
            : base(cacheManager)
        {
        }


        protected override Regex ReferrerRegex
        {
            get
            {
                // Captures vid from youtube.com/watch or watch_popup with v=, youtube.com/v/ID, or
                // youtu.be/ID; youtube.com/watch?feature=x&v=abc123 yields abc123, as ?feature=x
                // fills the optional name=value group and &v= the v= part.
                return new Regex(@"(?:[Yy][Oo][Uu][Tt][Uu][Bb][Ee]\.[Cc][Oo][Mm]/((?:(?:(?:watch)|(?:watch_popup))(?:(?:\?|\#|\!|\&)?[\w]*=[\w]*)*(?:\?|\#|\!|\&)?v=(?<vid>-?[\w|-]*))|" +
                        "(?:v/(?<vid>-?[\\w|-]*))))|(?:[Yy][Oo][Uu][Tt][Uu].[Bb][Ee]/(?<vid>-?[\\w|-]*))");
            }
        }

        protected override Regex InfoRegex
        {
            get
            {
                // Like the other properties here, each read builds a new instance.
                return new Regex(INFO_URL_EXP);
            }
        }

        protected override IVideoInfoAnalyzer InfoAnalyzer
        {
            get
            {
                return new YouTubeDownloader();
            }
        }

        protected override IEqualityComparer<string> URLComparer
        {
            get
            {
                return new YouTubeURLComparer();
            }
        }

        protected override string VideoIdentityParam
        {
            get
            {
                return "video_id=";
            }
        }

        protected override void ParsePageData(string pageData, string requestedURL)
        {
            MatchCollection mc = Regex.Matches(pageData, PLAYER_PARAMS_EXP);
            Group group;
            VideoInfo actualVideoInfo;

            for (int i = 0; i < mc.Count; i++)
            {
                Match m = mc[i];
                group = m.Groups["param"];
                string playerParamValue;

                if (group != null && group.Value == "fmt_url_map")
                {
                    actualVideoInfo = new VideoInfo();
                    playerParamValue = m.Groups["value"].Value;
                    if (!string.IsNullOrEmpty(playerParamValue))
                    {
                        // the encoded url map
                        string[] urls = HttpUtility.UrlDecode(playerParamValue).Split(new char[] { ',' });
                        actualVideoInfo.Mirrors = new ResourceLocation[urls.Length];
                        // The player URL is the text between swfConfig = {"url": " and the next
                        // quote, given to every mirror parse.
                        string swfURL = TextUtil.JustAfter(pageData, @"swfConfig = {""url"": """, @"""");

                        if (!string.IsNullOrEmpty(swfURL))
                        {
                            // unescape forward slashes
                            swfURL = swfURL.Replace("\\/", "/");
                        }

                        for (int j = 0; j < urls.Length; j++)
                        {
                            actualVideoInfo.Mirrors[j] = YouTubeDownloader.ParseFmtURL(urls[j], swfURL);

                            string normalizedURL = UrlComparer<string>.RemoveInvalidCharacters(actualVideoInfo.Mirrors[j].URL);
                            // The first page URL recorded for a mirror is kept; later duplicates
                            // are skipped.
                            if (!videoURLMap.ContainsKey(normalizedURL))
                            {
                                videoURLMap.Add(normalizedURL, requestedURL);
                            }
                        }

                        actualVideoInfo.MappedURL = new ResourceLocation(requestedURL);
                        // The title is the meta title content up to the closing quote and bracket.
                        actualVideoInfo.Title = TextUtil.JustAfter(pageData, "<meta name=\"title\" content=\"", @""">");

                        SetCacheItem(actualVideoInfo.Mirrors, requestedURL, actualVideoInfo.Title);
                    }
                }
            }
        }

        protected override IURLNormalizer URLNormalizer
        {
            get { return new YouTubeDownloader(); }
        }

        protected override string ComposeRefererFromInfoURL(string infoURL)
        {
            return null;
        }

        protected override bool CheckRefererForInfoURL
        {
            get
            {
                return true;
            }
        }

        protected class YouTubeURLComparer : IEqualityComparer<string>
        {
            #region IEqualityComparer<string> Members

            public bool Equals(string x, string y)
            {
                logger.Trace("Equals");
                // new Uri throws for relative or malformed strings, so both arguments must be
                // absolute URLs.
                Uri x_uri = new Uri(x);
                NameValueCollection x_parsedQS = HttpUtility.ParseQueryString(x_uri.Query);

                Uri y_uri = new Uri(y);
                NameValueCollection y_parsedQS = HttpUtility.ParseQueryString(y_uri.Query);

                // Other query parameters are ignored, so mirrors differing only in them compare
                // equal; a parameter missing from both counts as equal.
                return x_uri.Host == y_uri.Host &&
                        x_parsedQS.Get("signature") == y_parsedQS.Get("signature") &&
                        x_parsedQS.Get("id") == y_parsedQS.Get("id") &&
                        x_parsedQS.Get("expire") == y_parsedQS.Get("expire");
            }

            public int GetHashCode(string obj)
            {
                logger.Trace("GetHashCode");

                Uri x_uri = new Uri(obj);
                NameValueCollection x_parsedQS = HttpUtility.ParseQueryString(x_uri.Query);

                // The hash uses the same four values Equals compares, so equal URLs hash alike; a
                // missing parameter appends nothing.
                StringBuilder uri = new StringBuilder(4);
                uri.Append(x_uri.Host);
                uri.Append(x_parsedQS.Get("signature"));
                uri.Append(x_parsedQS.Get("id"));
                uri.Append(x_parsedQS.Get("expire"));

                return uri.ToString().GetHashCode();

            }
            #endregion
        }
    }
}
