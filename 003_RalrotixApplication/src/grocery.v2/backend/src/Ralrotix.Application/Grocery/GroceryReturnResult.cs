namespace Ralrotix.Application.Grocery;
