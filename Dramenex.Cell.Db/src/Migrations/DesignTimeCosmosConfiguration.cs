namespace Dramenex.Cell.Db.Migrations;
