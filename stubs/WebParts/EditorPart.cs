// Stand-in for the tool pane's editor part and its collection. Mono's EditorPart throws from OnPreRender,
// because nothing sets its zone; this plain one renders as a panel wherever the host adds it.
using System.Collections;

namespace System.Web.UI.WebControls.WebParts
{
    public abstract class EditorPart : Panel
    {
        public abstract bool ApplyChanges();

        public abstract void SyncChanges();
    }

    public class EditorPartCollection : ReadOnlyCollectionBase
    {
        public EditorPartCollection(ICollection editorParts)
        {
            InnerList.AddRange(editorParts);
        }
    }
}
