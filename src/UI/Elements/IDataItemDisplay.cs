/*
 * A display element bound to a data object and an index, whose data can be read back.
 */
namespace NorviVan.UI {
    public interface IDataItemDisplay {
        void SetData(object data);
        void SetIndex(int index);

        object GetData();
    }
}
