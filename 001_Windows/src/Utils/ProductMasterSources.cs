/*
 * Builds the two policy objects that drive the shared master-name screen, one for product
 * categories and one for product units. Each maps resource keys, a 32-character name limit and a
 * log category, and hands list, count, insert, rename, sort and delete work to the category, unit
 * and product model methods. Category deletion also clears that category from products; unit
 * deletion removes only the unit document.
 */
using System.Linq;
using BelvoVex.Controls;
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils
{
  /// <summary>
  /// 상품 마스터의 카테고리/단위 정책(MasterNameSource).
  /// </summary>
  public static class ProductMasterSources
  {
    /// <summary>카테고리 마스터 정책을 만든다.</summary>
    public static MasterNameSource category()
    {
      // Each call builds a new policy instance, so callers do not share one object.
      return new MasterNameSource
      {
        titleKey = "Product_TabCategory",
        descriptionKey = "ProductMaster_CategoryDescription",
        emptyTextKey = "ProductMaster_CategoryEmpty",
        placeholderKey = "ProductMaster_CategoryPlaceholder",
        countFormatKey = "MasterName_ProductCountFormat",
        entityNameKey = "ProductMaster_CategoryEntity",
        logCategory = "ProductCategory",
        maxNameLength = 32,

        getList = async () =>
        {
          var list = await ProductCategory.getListSorted();
          // A null _id becomes an empty string, so every tuple carries a non-null id; the list
          // order comes from getListSorted.
          return list.Select(i => (i._id ?? "", i.name)).ToList();
        },

        getCountMap = Product.getCategoryCountMap,
        existsName = ProductCategory.existsName,
        insert = ProductCategory.insert,
        updateName = ProductCategory.updateName,
        countRefs = Product.countByCategory,

        delete = async _id =>
        {
          // The category document is deleted first; if this await throws, removeCategory does not
          // run and products keep the reference.
          await wCollectionBase2<ProductCategory>.deleteOneById(_id);
          await Product.removeCategory(_id);
        },

        updateSortOrders = ProductCategory.updateSortOrders
      };
    }

    /// <summary>단위 마스터 정책을 만든다.</summary>
    public static MasterNameSource unit()
    {
      return new MasterNameSource
      {
        titleKey = "Product_TabUnit",
        descriptionKey = "ProductMaster_UnitDescription",
        emptyTextKey = "ProductMaster_UnitEmpty",
        placeholderKey = "ProductMaster_UnitPlaceholder",
        countFormatKey = "MasterName_ProductCountFormat",
        entityNameKey = "ProductMaster_UnitEntity",
        logCategory = "ProductUnit",
        maxNameLength = 32,

        getList = async () =>
        {
          // Same projection as the category list, using the sorted unit list.
          var list = await ProductUnit.getListSorted();
          return list.Select(i => (i._id ?? "", i.name)).ToList();
        },

        getCountMap = Product.getUnitCountMap,
        existsName = ProductUnit.existsName,
        insert = ProductUnit.insert,
        updateName = ProductUnit.updateName,
        countRefs = Product.countByUnit,
        delete = _id => wCollectionBase2<ProductUnit>.deleteOneById(_id),
        updateSortOrders = ProductUnit.updateSortOrders
      };
    }
  }
}
