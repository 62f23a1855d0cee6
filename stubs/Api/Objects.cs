// Stand-in for the machine communication library (LEAL): the objects and modules a machine reports.
using System.Collections.Generic;
using LEAL.ArcLink;

namespace LEAL.LEALObjects
{
    /// <summary>One ArcLink object of the machine.</summary>
    public class LEALObject
    {
        public const int ZALBERIX_VENDOR_ID = 0x5A;
        public const int ZALBERIX_EXTENDED_ID = 0x5A5A;

        public LEALObject(int objectId, int vendorId, int embeddedObjectId, ObjectClass classEnum)
        {
            ObjectId = objectId;
            VendorId = vendorId;
            EmbeddedObjectId = embeddedObjectId;
            ClassEnum = classEnum;
        }

        public int ObjectId { get; }
        public int VendorId { get; }
        public int EmbeddedObjectId { get; }
        public ObjectClass ClassEnum { get; }

        /// <summary>The class without the alternate/invalid flag.</summary>
        public static ObjectClass NormalizeClass(ObjectClass classId)
        {
            return classId & ~ObjectClass.INV_OBJ_ID;
        }

        public override string ToString() => $"{ObjectId} ({ClassEnum})";
    }

    /// <summary>A module (board) of the machine: its base object and the objects embedded in it.</summary>
    public class LEALModule
    {
        protected List<LEALObject> _embeddedObjects = new List<LEALObject>();

        public LEALModule(int moduleId, int vendorId, int ssn, int dips = -1)
        {
            ModuleId = moduleId;
            SiliconSerialNum = ssn;
            Dips = dips;
        }

        public int ModuleId { get; protected set; }
        public int SiliconSerialNum { get; protected set; }
        public int Dips { get; protected set; }
        public string ModuleModelName { get; protected set; }
        public string ModuleModelNumber { get; protected set; }
        public string BoardSerialNumber { get; protected set; }
        public List<LEALObject> EmbeddedObjects => _embeddedObjects;

        public void AddObject(LEALObject obj)
        {
            _embeddedObjects.Add(obj);
        }

        public virtual void ReadModuleInfo(LEAL_Connection conn, bool reThrow = false)
        {
            try
            {
                ModuleModelNumber = conn.ReadStringAttribute(ModuleId, Attributes.General.MODEL_NUMBER);
                ModuleModelName = conn.ReadStringAttribute(ModuleId, Attributes.General.MODEL_NAME);
                BoardSerialNumber = conn.ReadStringAttribute(ModuleId, Attributes.Module.IBOARDSN);
            }
            catch
            {
                if (reThrow) { throw; }
            }
        }
    }
}
