using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace OptiOpenXML
{
    /// <summary>
    /// Observable list that XmlSerializer reads and writes like any collection.
    /// </summary>
    public class ObservableList<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }
    }
}
