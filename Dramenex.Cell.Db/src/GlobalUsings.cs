global using System;

global using Microsoft.EntityFrameworkCore;

global using System.Globalization;
global using System.Text;
global using System.Threading;
global using System.Threading.Tasks;
global using Dramenex.Contracts;
global using Dramenex.Contracts.Workflow;
global using Microsoft.EntityFrameworkCore;
global using Microsoft.EntityFrameworkCore.Infrastructure;
global using Microsoft.EntityFrameworkCore.Migrations;
global using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
global using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
