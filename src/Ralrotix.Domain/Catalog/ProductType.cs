/*
 * Separates stocked products from services, with explicit values 1 and 2.
 */
namespace Ralrotix.Domain.Catalog;

public enum ProductType { Stock = 1, Service = 2 }
