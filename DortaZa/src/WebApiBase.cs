/*
 * Holds the per-call state of a web API call and maps between plain objects and JSON by
 * reflection. A subclass sets Input and Output, overrides GetApiUrl, and may override the header,
 * auth-retry and completion hooks. Execute calls OnPrepareJsonInput to turn the public properties
 * of Input into a JSON object, stores the parsed reply in Result, and FillOutputProps copies
 * matching keys back into Output. Lowercased property names form the keys, and only int, string,
 * bool, float, double and long properties take part.
 */
using System;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DortaZa
{
    //TI: Request param type, TO: Response param type
    public partial class WebApiBase<TI, TO>
    {
        private readonly string webApiBaseUrl;

        private readonly string webApiName;

        private readonly string webApiUrl;

        /// <summary>
        /// Set while a nested retry of Execute runs; it blocks a second auth retry and suppresses
        /// OnCallCompleted in the nested call.
        /// </summary>
        private bool isRetryRequest;

        public JsonValue Result { get; set; }

        /// <summary>
        /// Holds an HTTP status or one of Execute's own codes; it is instance state, so the last
        /// Execute on this object decides its value.
        /// </summary>
        public int ResultCode { get; set; }

        /// <summary>
        /// Only Post sends a body; any other value makes Execute send a GET.
        /// </summary>
        public WebApiRequestMethod Method { get; set; }

        protected object Input { get; set; }

        protected object Output { get; set; }

        /// <summary>
        /// The casts throw if Input or Output holds an object of another type.
        /// </summary>
        public TI In => (TI)Input;

        public TO Out => (TO)Output;

        protected string ApiName => webApiName;

        protected string ApiUrl => webApiUrl;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPrepareJsonInput(JsonObject jo)
        {
            // A null Input, or one with no public properties, sends {"raw":""} instead of an empty
            // object. Properties of other types are skipped; an int property Count with value 3
            // becomes "count":3.
            if (Input != null)
            {
                PropertyInfo[] pi = Input.GetType().GetProperties();
                if (pi != null && pi.Length > 0)
                {
                    foreach (PropertyInfo p in pi)
                    {
                        if (p.PropertyType == typeof(int) || p.PropertyType == typeof(Int32))
                        {
                            jo.Add(p.Name.ToLower(), JsonValue.CreateNumberValue((int)p.GetValue(Input)));
                        }
                        else if (p.PropertyType == typeof(string))
                        {
                            jo.Add(p.Name.ToLower(), JsonValue.CreateStringValue((string)p.GetValue(Input)));
                        }
                        else if (p.PropertyType == typeof(bool) || p.PropertyType == typeof(Boolean))
                        {
                            jo.Add(p.Name.ToLower(), JsonValue.CreateBooleanValue((bool)p.GetValue(Input)));
                        }
                        else if (p.PropertyType == typeof(float))
                        {
                            jo.Add(p.Name.ToLower(), JsonValue.CreateNumberValue((float)p.GetValue(Input)));
                        }
                        else if (p.PropertyType == typeof(double))
                        {
                            jo.Add(p.Name.ToLower(), JsonValue.CreateNumberValue((double)p.GetValue(Input)));
                        }
                        else if (p.PropertyType == typeof(long))
                        {
                            jo.Add(p.Name.ToLower(), JsonValue.CreateNumberValue((long)p.GetValue(Input)));
                        }
                    }
                }
                else
                {
                    jo.Add("raw", JsonValue.CreateStringValue(""));
                }
            }
            else
            {
                jo.Add("raw", JsonValue.CreateStringValue(""));
            }
        }

        private void FillOutputProps()
        {

            // Does nothing unless both Result and Output exist; Execute catches any exception
            // thrown here and reports 10004.
            if (Result != null && Output != null)
            {
                PropertyInfo[] pi = Output.GetType().GetProperties();
                if (pi != null && pi.Length > 0)
                {
                    foreach (PropertyInfo p in pi)
                    {
                        if (p.PropertyType == typeof(int) || p.PropertyType == typeof(Int32))
                        {
                            // Numeric and bool properties keep their current value when the lookup
                            // yields null.
                            int? nval = Result.Get(p.Name.ToLower()).AsInteger();
                            if (nval != null)
                                p.SetValue(Output, (int)nval);
                        }
                        else if (p.PropertyType == typeof(string))
                        {
                            // Strings are assigned unconditionally, so a null from AsString
                            // overwrites the property.
                            String sval = Result.Get(p.Name.ToLower()).AsString();
                            p.SetValue(Output, sval);
                        }
                        else if (p.PropertyType == typeof(bool) || p.PropertyType == typeof(Boolean))
                        {
                            bool? bval = Result.Get(p.Name.ToLower()).AsBool();
                            if (bval != null)
                                p.SetValue(Output, bval.Value);
                        }
                        else if (p.PropertyType == typeof(float))
                        {
                            // Float and long values are converted from the number that AsNumber
                            // returns; the long cast drops the fraction, so 2.9 becomes 2.
                            float? fval = (float?)Result.Get(p.Name.ToLower()).AsNumber();
                            if (fval != null)
                                p.SetValue(Output, (float)fval);
                        }
                        else if (p.PropertyType == typeof(double))
                        {
                            double? dval = Result.Get(p.Name.ToLower()).AsNumber();
                            if (dval != null)
                                p.SetValue(Output, (double)dval);
                        }
                        else if (p.PropertyType == typeof(long))
                        {
                            long? nval = (long?)Result.Get(p.Name.ToLower()).AsNumber();
                            if (nval != null)
                                p.SetValue(Output, (long)nval);
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string GetApiUrl()
        {
            // The base returns an empty string, which makes Execute end with 10001, so a subclass
            // that calls Execute needs an override.
            return string.Empty;
        }

        //Call back on preparing request header
        //Implement this method if you want to add any procedure to add extra headers before call
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPreparingRequestHeader(WebHeaderCollection headers)
        {

        }

        //Call back on authentication failure
        //Implement this method if the call should be retried after an unauthorized response
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool ShouldRetryOnAuthFailure()
        {
            // Consulted only on the first 401 of a call chain, so returning true gives at most one
            // extra attempt.
            return false;
        }

        //Call back on call completed
        //Implement this method if you want to add any procedure to set after call is completed
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnCallCompleted()
        {

        }
    }
}
