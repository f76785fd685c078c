namespace EmailJanitor.Abstractions;
