using System.Web.Mvc;

namespace Pulse.Web.Infrastructure
{
  /// <summary>Returns a string that is already serialised JSON, so it isn't round-tripped through MVC's serializer.</summary>
  public class JsonTextResult : ActionResult
  {
    private readonly string _json;
    internal string Json { get { return _json; } }
    public JsonTextResult(string json) { _json = json; }
    public override void ExecuteResult(ControllerContext context)
    {
      // The string is written unchanged, so it must already be valid JSON. No-cache stops the
      // browser reusing stale results.
      var r = context.HttpContext.Response;
      r.ContentType = "application/json; charset=utf-8";
      r.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);
      r.Write(_json);
    }
  }
}
