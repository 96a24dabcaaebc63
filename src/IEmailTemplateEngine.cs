using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talrenia.EmailNote.Helpers
{
    /// <summary>
    /// Renders an e-mail template from a model and extra data.
    /// </summary>
    public interface IEmailTemplateEngine
    {
        /// <summary>
        /// The name of the template engine.
        /// </summary>
        string EngineName { get; }

        /// <summary>
        /// Renders the template; a data key replaces a model member of the same name.
        /// </summary>
        Task<string> RenderAsync(string template, object model, IDictionary<string, object> data);
    }
}
