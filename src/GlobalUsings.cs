global using Violet.API.DataHelper;
