/*
 * Client model of the calligraphy data service. CalligraphyEntities, a DataServiceContext, gives
 * deferred queries for six entity sets and AddTo methods that mark new objects of four sets as
 * added; the entity classes below are what its materializer fills and what its SaveChanges writes.
 * Each entity is keyed on ID and links to others both by integer foreign keys and by navigation
 * properties. Before each entity is written, OnWritingEntity strips from its Atom entry every
 * property marked DoNotSerialize, so T_RubbingPhoto.PhotoPath stays on the client. T_Photo is a
 * media link entry, so its image travels as a stream apart from its properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Services.Client;
using System.Data.Services.Common;
using System.Linq;
using System.Xml.Linq;

namespace CalligraphyEditor.CalligraphyData
{
    /// <summary>
    /// The data service's context: one query a set, and AddTo methods for the sets the client adds
    /// to.
    /// </summary>
    public class CalligraphyEntities : DataServiceContext
    {
        public CalligraphyEntities(Uri serviceRoot)
            : base(serviceRoot)
        {
            // Without this subscription DoNotSerialize would have no effect, and d:PhotoPath would
            // go out with every rubbing page that SaveChanges writes, new or changed.
            WritingEntity += OnWritingEntity;
        }

        /// <summary>
        /// Leaves every property marked DoNotSerialize out of the entry, so it never reaches the
        /// service.
        /// </summary>
        private void OnWritingEntity(object sender, ReadingWritingEntityEventArgs e)
        {
            // m is built from DataNamespace, so the two stay in step if the context's
            // DataNamespace is changed. Properties are written as d:Name elements inside one
            // m:properties element.
            XNamespace d = DataNamespace;
            XNamespace m = DataNamespace + "/metadata";
            // Descendants is used instead of a fixed path because m:properties sits inside
            // atom:content for a plain entry but directly under the entry for a media link entry
            // such as T_Photo. First throws if the entry has none.
            XElement properties = e.Data.Descendants(m + "properties").First();
            foreach (var property in e.Entity.GetType().GetProperties())
            {
                XElement element = properties.Element(d + property.Name);
                // Navigation properties have no d: element, so element is null for them and they
                // are skipped. For example, for a T_RubbingPhoto, d:PhotoPath is removed while
                // d:ID, d:PhotoID, d:RubbingID and the rest are sent.
                if (element != null && property.IsDefined(typeof(DoNotSerializeAttribute), true))
                    element.Remove();
            }
        }

        /// <summary>
        /// Each get makes a new query for the named set, and nothing is fetched until it is
        /// enumerated, as MainWindow's ToList does.
        /// </summary>
        public DataServiceQuery<T_StelePaper> T_StelePaper
        {
            get { return CreateQuery<T_StelePaper>("T_StelePaper"); }
        }

        public DataServiceQuery<T_PaperPhoto> T_PaperPhoto
        {
            get { return CreateQuery<T_PaperPhoto>("T_PaperPhoto"); }
        }

        public DataServiceQuery<T_RubbingPhoto> T_RubbingPhoto
        {
            get { return CreateQuery<T_RubbingPhoto>("T_RubbingPhoto"); }
        }

        public DataServiceQuery<T_Rubbing> T_Rubbing
        {
            get { return CreateQuery<T_Rubbing>("T_Rubbing"); }
        }

        public DataServiceQuery<T_Dynast> T_Dynast
        {
            get { return CreateQuery<T_Dynast>("T_Dynast"); }
        }

        public DataServiceQuery<T_Style> T_Style
        {
            get { return CreateQuery<T_Style>("T_Style"); }
        }

        /// <summary>
        /// AddObject only starts tracking the object as Added under the named set, which must be
        /// the service's set name. The object is posted when SaveChanges runs. T_Photo has this add
        /// but no query property here.
        /// </summary>
        public void AddToT_Photo(T_Photo photo)
        {
            AddObject("T_Photo", photo);
        }

        public void AddToT_PaperPhoto(T_PaperPhoto paperPhoto)
        {
            AddObject("T_PaperPhoto", paperPhoto);
        }

        public void AddToT_RubbingPhoto(T_RubbingPhoto rubbingPhoto)
        {
            AddObject("T_RubbingPhoto", rubbingPhoto);
        }

        public void AddToT_Rubbing(T_Rubbing rubbing)
        {
            AddObject("T_Rubbing", rubbing);
        }
    }

    /// <summary>
    /// A media link entry: the image is its stream, these properties describe it.
    /// </summary>
    [DataServiceKey("ID")]
    [HasStream]
    public class T_Photo
    {
        /// <summary>
        /// The collections start empty rather than null, so code can add to them or enumerate them
        /// on an entity that was never loaded with its related entries.
        /// </summary>
        public T_Photo()
        {
            T_RubbingPhoto = new Collection<T_RubbingPhoto>();
            T_Rubbing = new Collection<T_Rubbing>();
        }

        public int ID { get; set; }
        public string ContentType { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public long FileSize { get; set; }
        public string Size { get; set; }
        public Collection<T_RubbingPhoto> T_RubbingPhoto { get; set; }
        public Collection<T_Rubbing> T_Rubbing { get; set; }
    }

    [DataServiceKey("ID")]
    public class T_StelePaper
    {
        public T_StelePaper()
        {
            T_PaperPhoto = new Collection<T_PaperPhoto>();
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public Collection<T_PaperPhoto> T_PaperPhoto { get; set; }
    }

    [DataServiceKey("ID")]
    public class T_PaperPhoto
    {
        public int ID { get; set; }
        /// <summary>
        /// PhotoID and StelePaperID hold the keys of the related entries. The T_Photo and
        /// T_StelePaper objects stay null unless they are loaded, for example through $expand.
        /// </summary>
        public int PhotoID { get; set; }
        public int PageNumber { get; set; }
        public int StelePaperID { get; set; }
        public string Text { get; set; }
        public bool? IsDeleted { get; set; }
        public T_Photo T_Photo { get; set; }
        public T_StelePaper T_StelePaper { get; set; }
    }

    [DataServiceKey("ID")]
    public class T_RubbingPhoto
    {
        public int ID { get; set; }
        public int PhotoID { get; set; }
        public int PageNumber { get; set; }

        /// <summary>
        /// The page's local file, known to this client alone.
        /// </summary>
        [DoNotSerialize]
        public string PhotoPath { get; set; }

        public int RubbingID { get; set; }
        public string Text { get; set; }
        public bool? IsDeleted { get; set; }
        public T_Photo T_Photo { get; set; }
        public T_Rubbing T_Rubbing { get; set; }
    }

    [DataServiceKey("ID")]
    public class T_Rubbing
    {
        public T_Rubbing()
        {
            T_RubbingPhoto = new Collection<T_RubbingPhoto>();
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public int StelePaperID { get; set; }
        /// <summary>
        /// PhotoID and DynastID are nullable, so a rubbing may have no photo or no dynasty, while
        /// StelePaperID always carries a value.
        /// </summary>
        public int? PhotoID { get; set; }
        public int? DynastID { get; set; }
        public bool? IsDeleted { get; set; }
        public T_Photo T_Photo { get; set; }
        public T_StelePaper T_StelePaper { get; set; }
        public T_Dynast T_Dynast { get; set; }
        public Collection<T_RubbingPhoto> T_RubbingPhoto { get; set; }
    }

    [DataServiceKey("ID")]
    public class T_Dynast
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    [DataServiceKey("ID")]
    public class T_Style
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }
}
