namespace PelsaRia.Services;
