// Stand-in for the console's data-provider helpers: images of management pack classes (by the
// image references of the imported packs) and their form in the data model.
using System;
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Microsoft.EnterpriseManagement.Presentation.DataProviders
{
    public static class DataProvidersCommon
    {
        public const string BinaryImageType = "BinaryImage";

        /// <summary>An object of type BinaryImage holding the bytes (Data), or null for none.</summary>
        public static IDataObject ImageToBinaryImage(IDataModel dataModel, byte[] image)
        {
            if (image == null)
                return null;
            var type = dataModel.Types[BinaryImageType];
            if (type == null)
            {
                type = dataModel.Types.Create(BinaryImageType);
                type.Properties.Create("Data", typeof(byte[]));
            }
            var result = dataModel.CreateInstance(type);
            result["Data"] = image;
            return result;
        }

        /// <summary>
        /// The bytes of the class's image (the first of the imported packs' image references to
        /// it); a class with no image and no base class gets the default image (its id given);
        /// null otherwise, or where the default image is not imported either.
        /// </summary>
        public static byte[] GetImageBytes(ManagementGroup managementGroup, ManagementPackClass managementPackClass, Guid defaultImageId, bool smallImage, object imageCache)
        {
            var image = managementGroup.ManagementPacks.GetManagementPacks().SelectMany(p => p.ImagesOf(managementPackClass)).FirstOrDefault();
            if (image != null)
                return image.Data;
            if (managementPackClass.Base != null)
                return null;
            try
            {
                using (var stream = managementGroup.Resources.GetResourceData(defaultImageId))
                {
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    return bytes;
                }
            }
            catch (Microsoft.EnterpriseManagement.Common.ObjectNotFoundException)
            {
                return null;
            }
        }
    }
}
