namespace Elnevo.UI
{
    /// <summary>
    /// Drop-down menu item, where a list of items drop down.
    /// </summary>
    public class Menu_DropList : Menu
    {
        /// <summary>
        /// One entry handed to the constructors or addDropItems; each becomes a child Menu carrying
        /// this name and id.
        /// </summary>
        public struct DropItem
        {
            public string name;
            public int id;
        }

        protected Menu mSelectedItem;

        public Menu_DropList(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Each item becomes a child menu, and the first child starts out as the selection.
        /// </summary>
        public Menu_DropList(string name, DropItem[] items)
            : base(name)
        {
            _initChildren(items);
        }

        public Menu_DropList(string name, DropItem[] items, int id)
            : base(name, id)
        {
            _initChildren(items);
        }

        public Menu_DropList(string name, DropItem[] items, Menu parent)
            : base(name, parent)
        {
            _initChildren(items);
        }

        public Menu_DropList(string name, DropItem[] items, Menu parent, int id)
            : base(name, parent, id)
        {
            _initChildren(items);
        }

        /// <summary>
        /// Initializes the child menus.
        /// </summary>
        /// <param name="items"></param>
        private void _initChildren(DropItem[] items)
        {
            Menu m;
            // Each new Menu is built with this list as its parent, which is assumed to add it to
            // mChildren, since the count is read just below.
            foreach (DropItem d in items)
            {
                m = new Menu(d.name, this, d.id);
                m.addEvent(childSelected, Navigation.OK);
            }

            // This runs on every call, so adding items later resets the selection to the first
            // child, not to the newest one.
            if (mChildren.Count > 0)
                mSelectedItem = mChildren[0];
        }

        public void setSelectedItem(int id)
        {
            Menu m = findMenu(id);
            if (m != null)
                mSelectedItem = m;
        }

        public void clearDropItems()
        {
            // mSelectedItem is not cleared here, so the display text can still show a removed item
            // until new items are added.
            mChildren.Clear();
        }

        public void addDropItem(DropItem item, MenuEvent me, Navigation nav)
        {
            DropItem[] items = new DropItem[1];
            items[0] = item;
            addDropItems(items);
            // This loops over every child, so each call adds the event again to the items that
            // already had it.
            foreach (Menu m in mChildren)
                m.addEvent(me, nav);
        }

        public void addDropItem(DropItem item, MenuEvent me, Navigation[] navs)
        {
            DropItem[] items = new DropItem[1];
            items[0] = item;
            addDropItems(items);
            foreach (Menu m in mChildren)
            {
                foreach (Navigation n in navs)
                    m.addEvent(me, n);
            }
        }

        public void addDropItems(DropItem[] items)
        {
            _initChildren(items);
        }

        /// <summary>
        /// Called when the user has chosen an item in the drop list.
        /// </summary>
        /// <param name="m"></param>
        /// <param name="nav"></param>
        /// <param name="player"></param>
        private void childSelected(Menu m, Navigation nav, int player)
        {
            // The list only remembers the choice; moving back out is left to the renderer.
            mSelectedItem = m;
        }

        public override string getDisplayText()
        {
            // With no items this shows the name followed by ": " and nothing after it.
            return mName + ": " + (mSelectedItem != null ? mSelectedItem.Name : "");
        }

        public Menu SelectedItem { get { return mSelectedItem; } }
    }
}
