// Stand-in for Unity UI Toolkit: UIDocument (a component holding a UI tree) and PanelSettings.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>Settings of the panel documents are drawn in; an asset the documents refer to.</summary>
    public class PanelSettings : ScriptableObject
    {
    }

    /// <summary>
    /// A component holding a UI tree. <see cref="rootVisualElement"/> is created on first access (with the
    /// UXML source asset cloned into it). While the component is enabled on an active object the
    /// document is live: its tree has a panel, its scheduled items run and the host lists it.
    /// </summary>
    public class UIDocument : MonoBehaviour
    {
        [SerializeField]
        private PanelSettings m_PanelSettings;

        [SerializeField]
        private VisualTreeAsset sourceAsset;

        [SerializeField]
        private float m_SortingOrder;

        [NonSerialized]
        private VisualElement _root;

        [NonSerialized]
        private DocumentPanel _panel;

        [NonSerialized]
        private bool _attached;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set => m_PanelSettings = value;
        }

        /// <summary>Order among documents: higher is drawn on top.</summary>
        public float sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        /// <summary>The document's root element (filling the screen).</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (!OwnsRoot)
                {
                    // A clone made by Instantiate shares the original's fields: it gets its own tree.
                    _root = new TemplateContainer { name = name + "-container" };
                    _root.Document = this;
                    _root.pickingMode = PickingMode.Ignore;
                    _panel = new DocumentPanel(this);
                    if (sourceAsset != null)
                    {
                        sourceAsset.CloneTree(_root);
                    }
                }
                return _root;
            }
        }

        /// <summary>Whether the document is live (enabled on an active, not destroyed object).</summary>
        internal bool IsAttached => _attached && !_destroyed;

        internal IPanel Panel
        {
            get
            {
                if (!OwnsRoot)
                {
                    _ = rootVisualElement;
                }
                return _panel;
            }
        }

        private bool OwnsRoot => _root != null && _root.Document == this;

        private void OnEnable()
        {
            _attached = true;
            UIToolkitHost.Attach(this);
        }

        private void OnDisable()
        {
            _attached = false;
            UIToolkitHost.Detach(this);
        }

        private void OnDestroy()
        {
            _attached = false;
            UIToolkitHost.Detach(this);
        }
    }
}
