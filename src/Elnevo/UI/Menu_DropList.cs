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
            // Each new Menu is built with this list as its parent; the Menu constructor adds it to
            // mChildren, so the count read just below includes it.
            foreach (DropItem d in items)
            {
                m = new Menu(d.name, this, d.id);
                m.addEvent(childSelected, Navigation.OK);
            }

            // Only a list with no selection yet takes its first child, so adding items later keeps
            // the user's choice.
            if (mSelectedItem == null && mChildren.Count > 0)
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
            // The selection goes with the items; the next items added bring a new one.
            mChildren.Clear();
            mSelectedItem = null;
        }

        public void addDropItem(DropItem item, MenuEvent me, Navigation nav)
        {
            DropItem[] items = new DropItem[1];
            items[0] = item;
            addDropItems(items);
            // Only the new item, the last child, takes the event; the earlier ones already have it.
            Menu m = mChildren[mChildren.Count - 1];
            m.addEvent(me, nav);
        }

        public void addDropItem(DropItem item, MenuEvent me, Navigation[] navs)
        {
            DropItem[] items = new DropItem[1];
            items[0] = item;
            addDropItems(items);
            Menu m = mChildren[mChildren.Count - 1];
            foreach (Navigation n in navs)
                m.addEvent(me, n);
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
