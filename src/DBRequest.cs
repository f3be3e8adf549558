/*
 * Describes one database operation: a table name, a numeric type code, a condition string, ordered
 * lists of named items and filters, a transaction flag and session credentials. Callers fill it
 * through add_filter and the add_item overloads. They read values back through search_item and
 * search_item_value, which match an item's current or original name without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace data.sql.v1.DB
{
    public class DBRequest
    {
        /// <summary>
        /// The constructor overwrites this with a new GUID string, so a constructed request starts
        /// with a unique token rather than an empty one.
        /// </summary>
        public string token = "";
        public string table = "";
        public int type = 0;
        public string condition = "";
        public List<ItemDBRequest> items = new List<ItemDBRequest>();
        public List<ItemDBFilter> filters = new List<ItemDBFilter>();
        public Boolean transaction = false;
        public string UserNameSession = "<<Por Defecto>>";
        public string UserPwdSession = "";

        public DBRequest()
        {
            token = System.Guid.NewGuid().ToString();
        }


        /// <summary>
        /// Searches the passed list, or this request's own items when none is given, and returns
        /// the first item whose name or originalName equals the argument after upper-casing both
        /// sides, or null if none does. Example: searching "id" still finds an item renamed from
        /// "ID" to "ClientId", through its originalName.
        /// </summary>
        public ItemDBRequest search_item(String name, List<ItemDBRequest> items = null)
        {
            List<ItemDBRequest> items_info = this.items;
            if (items != null) items_info = items;

            foreach (ItemDBRequest p in items_info)
            {
                if (p.name.ToUpper() == name.ToUpper() || p.originalName.ToUpper() == name.ToUpper())
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same matching as search_item but returns the value, so a null result cannot
        /// tell a missing item from one whose value is null.
        /// </summary>
        public object search_item_value(String name, List<ItemDBRequest> items = null)
        {
            List<ItemDBRequest> items_info = this.items;
            if (items != null) items_info = items;

            foreach (ItemDBRequest p in items_info)
            {
                if (p.name.ToUpper() == name.ToUpper() || p.originalName.ToUpper() == name.ToUpper())
                {
                    return p.value;
                }
            }

            return null;
        }

        public class ItemDBFilter
        {
            public string name = "";
            public Object value = "";
            public string type = "string";
        }

        public class ItemDBRequest
        {
            private int count = 0;
            private Boolean isDate = false;

            public string name
            {
                get { return _name; }
                // Only the first assignment, tracked by count, copies the name into originalName,
                // so later renames keep the first name searchable.
                set { 
                    _name = value;
                    if (this.count == 0)
                    {
                        this.originalName = value;
                        this.count++;
                    }
                }
            }

            public object value
            {
                get { return _value; }
                set { _value = value; }
            }

            private string _name = "";
            private Object _value = "";
            public string originalName = "";
            public string type = "value";
            public ItemDBAction action = new ItemDBAction();
        }

        public class ItemDBAction
        {
            public string name = "";
            public List<ItemDBRequest> args = new List<ItemDBRequest>();
        }

        public void add_filter(string _name = "", Object _value = null, string _type = "value")
        {
            // Filters with an empty name are dropped without notice, as items are in the first
            // add_item overload.
            if (_name.Length > 0)
            {
                this.filters.Add(new ItemDBFilter { name = _name, value = _value, type = _type});

            }
        }

        public void add_item(string _name = "", Object _value = null, string _type = "value", ItemDBAction _action = null, string _originalName = null)
        {
            if (_name.Length > 0)
            {

                if (_originalName == null) _originalName = _name;


                // The initializer sets name before originalName, so _originalName overrides the
                // setter's copy. A null _action replaces the default ItemDBAction.
                this.items.Add(new ItemDBRequest { name = _name, value = _value, type = _type, action = _action, originalName = _originalName });

            }
        }

        public void add_item(ItemDBRequest _item)
        {
            if (this.items != null) this.items.Add(_item);
        }

        public void add_item(Dictionary<string, Object> _items)
        {
            if (this.items != null)
            {
                foreach(KeyValuePair<string, Object> _item in _items)
                {
                    // Only name and value are set, so originalName comes from the name setter and
                    // type stays "value".
                    this.items.Add(new ItemDBRequest {name = _item.Key, value = _item.Value});
                }
            }
        }

        public void add_item(List<ItemDBRequest> _items)
        {
            if (this.items != null)
            {
                foreach (ItemDBRequest _item in _items)
                {
                    this.items.Add(_item);
                }
            }
        }
    }
}
