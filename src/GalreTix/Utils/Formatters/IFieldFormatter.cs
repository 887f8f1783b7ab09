/*
 * A disposable view of tabular data as a list of headers and a two-dimensional grid of fields.
 */
using System;

namespace GalreTix.Utils.Formatters
{
    public interface IFieldFormatter : IDisposable
    {
        string[] GetHeaders();
        string[,] GetFields(int limit = 0, params string[] fields);
    }
}
