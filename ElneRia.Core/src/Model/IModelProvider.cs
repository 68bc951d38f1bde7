using System.Collections.Generic;

namespace Model
{
    /// <summary>
    /// A model provider offers a several models
    /// </summary>
    public interface IModelProvider
    {
        IEnumerable<string> ModelNames { get; }
        /// <summary>
        /// modelName should be one of ModelNames.
        /// </summary>
        IModel GetModel(string modelName);
        /// <summary>
        /// Model used when no name has been chosen.
        /// </summary>
        IModel DefaultModel { get; }
        string Title { get; }
    }
}
