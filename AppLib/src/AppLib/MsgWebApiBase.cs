using System.Net;
using DortaZa;

namespace AppLib
{
    /// <summary>
    /// A JSON POST to apiUrl + "/" + apiName, telling the server the app version and institute in
    /// the "AppVersion" and "InstCode" headers.
    /// </summary>
    public class MsgWebApiBase<TI, TO> : WebApiBase<TI, TO> where TI : new() where TO : new()
    {
        private readonly int appInternalVersion;
        private readonly string instCode;

        protected MsgWebApiBase(string apiUrl, string apiName, int appInternalVersion, string instCode)
            : base(apiUrl, apiName, (apiUrl ?? "").TrimEnd('/') + "/" + apiName)
        {
            this.appInternalVersion = appInternalVersion;
            this.instCode = instCode;
            Method = WebApiRequestMethod.Post;
            Input = new TI();
            Output = new TO();
        }

        public override string GetApiUrl()
        {
            return ApiUrl;
        }

        public override void OnPreparingRequestHeader(WebHeaderCollection headers)
        {
            headers.Add("AppVersion", appInternalVersion.ToString());
            headers.Add("InstCode", instCode ?? "");
        }
    }
}
