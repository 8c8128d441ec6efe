global using System;

global using Microsoft.EntityFrameworkCore;

global using System.Globalization;
global using System.Text;
global using System.Threading;
global using System.Threading.Tasks;
global using Dramenex.ControlPlane.Accounts.Persistence;
global using Dramenex.ControlPlane.Authorization.Machines;
global using Dramenex.ControlPlane.Authorization.Persistence;
global using Dramenex.Contracts;
global using Dramenex.Contracts.Workflows;
global using Microsoft.EntityFrameworkCore;
global using Microsoft.EntityFrameworkCore.Infrastructure;
global using Microsoft.EntityFrameworkCore.Migrations;
global using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
global using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
global using NotificationDeliveryStatus = Dramenex.ControlPlane.Authorization.Machines.NotificationDeliveryStatus;
global using NotificationDevice = Dramenex.ControlPlane.Authorization.Machines.NotificationDevice;
global using NotificationLanguage = Dramenex.ControlPlane.Authorization.Machines.NotificationLanguage;
global using NotificationPreferences = Dramenex.ControlPlane.Authorization.Machines.NotificationPreferences;
global using NotificationStore = Dramenex.ControlPlane.Authorization.Machines.NotificationStore;
global using NotificationSubscription = Dramenex.ControlPlane.Authorization.Machines.NotificationSubscription;
global using NotificationSubscriptionChange = Dramenex.ControlPlane.Authorization.Persistence.NotificationSubscriptionChange;
global using NotificationSubscriptionRevocation = Dramenex.ControlPlane.Authorization.Persistence.NotificationSubscriptionRevocation;
global using WebPushPrincipalIdentity = Dramenex.ControlPlane.Authorization.Persistence.WebPushPrincipalIdentity;
